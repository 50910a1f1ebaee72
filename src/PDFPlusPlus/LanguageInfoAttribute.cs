/*
 * Attribute holding a language code. Its constructor is internal, so only this assembly can apply
 * it, and the code cannot be changed from outside the class.
 */
using System;

namespace PDFPlusPlus
{
    public class LanguageInfoAttribute : Attribute
    {
        internal LanguageInfoAttribute(string LangCode)
        {
            this.LangCode = LangCode;
        }

        public string LangCode { get; private set; }
    }
}
