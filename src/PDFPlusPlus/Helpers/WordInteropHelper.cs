/*
 * Opens a PDF in Microsoft Word through COM automation, either shown to the user or hidden and
 * saved as a .docx. IsWordInstalled probes once by starting and quitting Word, then caches the
 * answer. OpenPdfInWord checks that answer first. It then drives Documents.Open and, for
 * conversion, SaveAs2 and Close, releasing the COM wrappers in its finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Office.Interop.Word;

namespace PDFPlusPlus.Helpers
{
    /// <summary>
    /// Helper class to work with Word from C# via interop automation.
    /// </summary>
    internal static class WordInteropHelper
    {
        /// <summary>
        /// Null until the first probe. After that it holds true or false for the life of the
        /// process, so a failed probe is never retried.
        /// </summary>
        private static bool? _isWordInstalled = null;
        public static bool IsWordInstalled()
        {
            Application wrdApp = null;
            try
            {
                if (_isWordInstalled.HasValue)
                    return _isWordInstalled.Value;

                // Creating Application starts a Word process; any exception here or in Quit counts
                // as Word being absent.
                wrdApp = new Application();
                wrdApp.Quit();
                Marshal.ReleaseComObject(wrdApp);
                _isWordInstalled = true;
                return true;
            }
            catch
            {
                _isWordInstalled = false;
                return false;

            }
        }

        /// <summary>
        /// Returns null when Word is unavailable, string.Empty after opening for viewing, or the
        /// path of the written .docx. Exceptions from Word reach the caller.
        /// </summary>
        public static string OpenPdfInWord(string pdfPath, bool saveAsDocx = false, string dstPath = null)
        {
            if (!IsWordInstalled())
                return null;

            Application wrdApp = null;
            Document wrdDoc = null;
            try
            {
                wrdApp = new Application();
                // Conversion runs with Word hidden and alerts off, so no Word window or dialog
                // appears; viewing shows Word.
                wrdApp.Visible = !saveAsDocx;
                wrdApp.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                var docs = wrdApp.Documents;

                //Open new Word doc
                object fileName = pdfPath;
                // The COM signature takes every argument by ref; Type.Missing makes Word use its
                // default for that argument.
                object confirmConversion = Type.Missing;
                object readOnly = false;
                object addToRecentFiles = Type.Missing;
                object passwordDocument = Type.Missing;
                object passwordTemplate = Type.Missing;
                object revert = Type.Missing;
                object writePasswordDocument = Type.Missing;
                object writePasswordTemplate = Type.Missing;
                object format = Type.Missing;
                object encoding = Type.Missing;
                object visible = !saveAsDocx;
                object openConflictDocument = Type.Missing;
                object openAndRepair = Type.Missing;
                object documentDirection = Type.Missing;
                object noEncodingDialog = Type.Missing;
                wrdDoc = docs.Open(ref fileName, ref confirmConversion, ref readOnly,
                                                     ref addToRecentFiles, ref passwordDocument,
                                                     ref passwordTemplate, ref revert, ref writePasswordDocument,
                                                     ref writePasswordTemplate, ref format,
                                                     ref encoding, ref visible, ref openConflictDocument,
                                                     ref openAndRepair, ref documentDirection,
                                                     ref noEncodingDialog);
                if (saveAsDocx)
                {
                    // Without dstPath the output sits beside the input, e.g. C:\docs\a.pdf becomes
                    // C:\docs\a.docx.
                    var newFileName = dstPath ?? Path.ChangeExtension(pdfPath, ".docx");
                    fileName = newFileName;
                    format = WdSaveFormat.wdFormatXMLDocument;
                    addToRecentFiles = Type.Missing;
                    encoding = Type.Missing;
                    visible = Type.Missing;
                    openConflictDocument = Type.Missing;
                    openAndRepair = Type.Missing;
                    documentDirection = Type.Missing;
                    noEncodingDialog = Type.Missing;
                    // By this call every argument except fileName and format holds Type.Missing.
                    // Word therefore uses its defaults for all of them, whichever variable fills
                    // which position.
                    readOnly = Type.Missing;
                    wrdDoc.SaveAs2(ref fileName, ref format, ref addToRecentFiles, ref encoding, ref visible, ref openConflictDocument,
                     ref openAndRepair, ref readOnly, ref passwordDocument, ref passwordTemplate, ref revert,
                     ref writePasswordDocument, ref writePasswordTemplate, ref noEncodingDialog, ref documentDirection);
                    object saveChanges = Type.Missing;
                    object originalFormat = Type.Missing;
                    object routeDocument = Type.Missing;
                    // Only the document is closed here. The hidden Word instance is quit below.
                    wrdDoc.Close(ref saveChanges, ref originalFormat, ref routeDocument);
                    return newFileName;
                }
                return string.Empty;
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace; the finally block below runs before the
                // caller sees the exception.
                throw;
            }
            finally
            {
                // Releasing the RCWs drops this process's references. In view mode, Word itself
                // stays open for the user; the hidden instance of a conversion is quit, also when
                // the conversion failed.
                if (wrdDoc != null)
                {
                    // The document wrapper is released before the application wrapper, so its
                    // reference is dropped before Word is quit.
                    Marshal.ReleaseComObject(wrdDoc);
                }

                if (wrdApp != null)
                {
                    if (saveAsDocx) wrdApp.Quit();
                    Marshal.ReleaseComObject(wrdApp);
                }
            }

        }
    }
}
