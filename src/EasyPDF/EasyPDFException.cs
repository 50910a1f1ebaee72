/*
 * An exception that keeps the message it was given in ErrorMsg, beside Message.
 */
using System;

namespace EasyPDF
{
    public class EasyPDFException : Exception
    {
        public EasyPDFException(string errorMsg) : base(errorMsg)
        {
            ErrorMsg = errorMsg;
        }

        public string ErrorMsg { get; }
    }
}
