using EasyPDF.Reporting;
using pdftron.PDF;
using pdftron.SDF;
using System;

namespace EasyPDF
{
    /// <summary>
    /// Applies to a PDFfile what it asks for: the stamp, page numbers, permanent stamps and OCR.
    /// Recompression needs no step of its own: the engine writes compressed streams on every save.
    /// </summary>
    public class EasyPDFMethods
    {
        private const double PointsPerMillimetre = 72 / 25.4;

        public delegate bool DelegateCancellationPending();

        public DelegateCancellationPending delegateCancelPending;

        public event EasyProgressEvent ProgressUpdate;

        private bool IsCancellationPending() => delegateCancelPending != null && delegateCancelPending();

        private void Report(EasyPDFStatusMessage status, int current = 0, int total = 0)
        {
            ProgressUpdate?.Invoke(EasyProgressReport.Of(EasyProcessType.Process, status, current, total));
        }

        /// <summary>
        /// Writes the processed file to a new temp file and returns its path; the file itself is left as it was.
        /// </summary>
        public string ProcessPDF(ref PDFfile pdfFile)
        {
            return Process(pdfFile, Configuration.GetUniqTempFilename(".pdf"));
        }

        /// <summary>
        /// Writes the processed file to its SaveAsFilename, or to a new temp file when it has none,
        /// and returns that path; the file itself is left as it was.
        /// </summary>
        public string ProcessPDF(PDFfile pdfFile)
        {
            return Process(pdfFile, string.IsNullOrEmpty(pdfFile.SaveAsFilename) ? Configuration.GetUniqTempFilename(".pdf") : pdfFile.SaveAsFilename);
        }

        private string Process(PDFfile file, string output)
        {
            Report(EasyPDFStatusMessage.ProcessPreparing);
            PDFDoc doc = file.Pdf.Doc;
            int count = doc.GetPageCount();
            int first = file.PageRangeStart > 0 ? file.PageRangeStart : 1;
            int last = file.PageRangeEnd > 0 ? Math.Min(file.PageRangeEnd, count) : count;
            doc.Lock();
            try
            {
                UndoManager undo = doc.GetUndoManager();
                undo.TakeSnapshot();
                if (file.MustApplyStamp)
                {
                    Stamp(doc, file, first, last);
                }
                if (file.MustApplyPageNumbers && !IsCancellationPending())
                {
                    NumberPages(doc, file, count);
                }
                if (file.PermanentStamps)
                {
                    doc.FlattenAnnotations();
                }
                Report(EasyPDFStatusMessage.SavingFile);
                doc.Save(output, SDFDoc.SaveOptions.e_remove_unused);
                undo.Undo();
            }
            finally
            {
                doc.Unlock();
            }
            if (file.MustOCRScan && !IsCancellationPending())
            {
                Report(EasyPDFStatusMessage.OCRScanning);
                var scanned = new PDFfile(output);
                OCRscanPDF(ref scanned, file.OCRLanguage);
                scanned.Close();
            }
            Report(EasyPDFStatusMessage.Done, 1, 1);
            return output;
        }

        /// <summary>
        /// AnnexLine and AnnexNumber on the first line and SecondLine under it, at the top right of
        /// each page in the range, at the file's margins. A second line that carries the
        /// criminal-law fields as JSON is stamped as the act and its number.
        /// </summary>
        private void Stamp(PDFDoc doc, PDFfile file, int first, int last)
        {
            string text = ((file.AnnexLine ?? "") + " " + (file.AnnexNumber ?? "")).Trim();
            if (!string.IsNullOrWhiteSpace(file.SecondLine))
            {
                var criminal = System.Text.RegularExpressions.Regex.Match(file.SecondLine, "^\\{ \"criminalact\": \"(.*)\", \"criminalactnumber\": \"(.*)\" \\}$");
                text += "\n" + (criminal.Success ? (criminal.Groups[1].Value + " " + criminal.Groups[2].Value).Trim() : file.SecondLine);
            }
            var stamper = new Stamper(Stamper.SizeType.e_font_size, 12, 0);
            stamper.SetAlignment(Stamper.HorizontalAlignment.e_horizontal_right, Stamper.VerticalAlignment.e_vertical_top);
            stamper.SetPosition(file.StampMarginRight * PointsPerMillimetre, file.StampMarginTop * PointsPerMillimetre);
            for (int page = first; page <= last && !IsCancellationPending(); page++)
            {
                Report(EasyPDFStatusMessage.StampingPage, page, last);
                stamper.StampText(doc, text, new PageSet(page));
            }
        }

        /// <summary>
        /// Numbers the pages from PageNumberOffset on, starting at PageNumberFirst, at the bottom or
        /// the top, centred or at the right; with DoublePage the even pages have it at the left.
        /// </summary>
        private void NumberPages(PDFDoc doc, PDFfile file, int count)
        {
            int offset = Math.Max(file.PageNumberOffset, 1);
            var vertical = file.PageNumberVerticalAlignBottom ? Stamper.VerticalAlignment.e_vertical_bottom : Stamper.VerticalAlignment.e_vertical_top;
            for (int page = offset; page <= count && !IsCancellationPending(); page++)
            {
                var horizontal = file.PageNumberCentered == true ? Stamper.HorizontalAlignment.e_horizontal_center
                    : file.DoublePage && page % 2 == 0 ? Stamper.HorizontalAlignment.e_horizontal_left
                    : Stamper.HorizontalAlignment.e_horizontal_right;
                var stamper = new Stamper(Stamper.SizeType.e_font_size, 10, 0);
                stamper.SetAlignment(horizontal, vertical);
                stamper.SetPosition(file.StampMarginRight * PointsPerMillimetre, file.StampMarginTop * PointsPerMillimetre);
                stamper.StampText(doc, (file.PageNumberFirst + page - offset).ToString(), new PageSet(page));
            }
        }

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
