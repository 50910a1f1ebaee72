// Plain stand-in for Microsoft Word's interop (Microsoft.Office.Interop.Word): Word is a host
// program that cannot be had here, so its Application cannot be created, as when Word is not
// installed; the members behind it are never reached.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel
    {
        wdAlertsNone = 0
    }

    public enum WdSaveFormat
    {
        wdFormatXMLDocument = 12
    }

    public class Application
    {
        public Application()
        {
            throw new COMException("Microsoft Word is not installed.");
        }

        public bool Visible { get; set; }
        public WdAlertLevel DisplayAlerts { get; set; }
        public Documents Documents { get; }

        public void Quit()
        {
        }
    }

    public class Documents
    {
        /// <summary>
        /// Gives null here, where the interop returns the opened document.
        /// </summary>
        public Document Open(ref object fileName, ref object confirmConversions, ref object readOnly, ref object addToRecentFiles,
            ref object passwordDocument, ref object passwordTemplate, ref object revert, ref object writePasswordDocument,
            ref object writePasswordTemplate, ref object format, ref object encoding, ref object visible, ref object openAndRepair,
            ref object documentDirection, ref object noEncodingDialog, ref object xmlTransform) => null;
    }

    public class Document
    {
        public void SaveAs2(ref object fileName, ref object fileFormat, ref object lockComments, ref object password,
            ref object addToRecentFiles, ref object writePassword, ref object readOnlyRecommended, ref object embedTrueTypeFonts,
            ref object saveNativePictureFormat, ref object saveFormsData, ref object saveAsAOCELetter, ref object encoding,
            ref object insertLineBreaks, ref object allowSubstitutions, ref object lineEnding)
        {
        }

        public void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument)
        {
        }
    }
}
