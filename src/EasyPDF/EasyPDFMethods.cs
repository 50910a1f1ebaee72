namespace EasyPDF
{
    /// <summary>
    /// Applies to a PDFfile what it asks for.
    /// </summary>
    public class EasyPDFMethods
    {
        public delegate bool DelegateCancellationPending();

        public DelegateCancellationPending delegateCancelPending;

        private bool IsCancellationPending() => delegateCancelPending != null && delegateCancelPending();

        /// <summary>
        /// Gives the file a text layer of what the OCR engine recognises in the given language.
        /// </summary>
        public void OCRscanPDF(ref PDFfile pdfFile, string lang)
        {
            if (pdfFile?.OriginalFullPathName == null || IsCancellationPending())
            {
                return;
            }
            if (pdfFile.IsModified)
            {
                pdfFile.Save();
            }
            new OCR.TextRecognizer(lang).AddTextLayer(pdfFile.OriginalFullPathName);
            pdfFile.Reload();
        }
    }
}
