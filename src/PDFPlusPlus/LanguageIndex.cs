/*
 * Casts a numeric index to the Language enum and returns the localized "switch language" text for
 * it. Danish, English and German each have their own message; any other value, including an index
 * the enum does not define, gets the error message.
 */
using PDFPlusPlus.Resources;

namespace PDFPlusPlus
{
    public class LanguageIndex
    {

        public static string GetSwitchText(int index)
        {
            switch ((Language)index)
            {
                case Language.DANISH:
                    return Resources.Resources.UIMessageSwitchLanguageToDanish;
                case Language.ENGLISH:
                    return Resources.Resources.UIMessageSwitchLanguageToEnglish;
                case Language.GERMAN:
                    return Resources.Resources.UIMessageSwitchLanguageToGerman;
                default:
                    return Resources.Resources.UIMessageSwitchLanguageError;
            }
        }
    }
}
