using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using EasyPDF;
using Newtonsoft.Json;
using pdftron;
using pdftron.Common;
using pdftron.PDF;
using pdftron.PDF.Annots;
using pdftron.PDF.PDFA;
using pdftron.SDF;
using Sentry;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace PDFPlusPlus.Helpers
{
    /// <summary>
    /// A comprehensive C# wrapper for the PDFTron PDFNet library, providing convenient abstractions for document manipulation,
    /// search, redaction, annotation, OCR, image and HTML conversion, and more.
    /// </summary>
    internal class PDFtronFile : IDisposable
    {
        #region For convenience of MultiThreading

        /// <summary>
        /// A delegate used for allowing cooperative cancellation embedded in worker threads,
        /// based on a custom (user-presentable) response.
        /// </summary>
        public delegate bool DelegateCancellationPending();

        /// <summary>
        /// An abstraction intended for use by worker threads, allowing them to exit gracefully (embedded safety logic),
        /// when external factors trigger a cooperative request to break out of a long-running task.
        /// </summary>
        public DelegateCancellationPending delegateCancelPending;

        #endregion

        #region Events

        /// <summary>
        /// Represents a custom event triggered when a save operation begins.
        /// </summary>
        public event EventHandler SaveBegin;

        /// <summary>
        /// Represents a custom event triggered when a save operation completes.
        /// </summary>
        public event EventHandler<CompletedEventArgs> SaveFinalised;

        /// <summary>
        /// Represents a custom event triggered for save operations to report their progress.
        /// </summary>
        public event EventHandler<GenericProgressEventArgs> SaveProgress;

        /// <summary>
        /// Represents a custom event triggered, to report progress on search operations.
        /// </summary>
        public event EventHandler<GenericProgressEventArgs> SearchProgress;

        /// <summary>
        /// Represents a custom event triggered for generic operations to report their progress.
        /// </summary>
        public event EventHandler<GenericProgressEventArgs> GenericProgress;

        #endregion

        #region Private Member Variables

        private PDFDoc doc;
        private string file_path;
        private string docpassword;
        private UndoManager undoManager;
        private PDFDraw draw;

        #endregion

        #region Properties

        /// <summary>
        /// Provides access to the underlying PDF Document.
        /// </summary>
        public PDFDoc Doc => doc;

        /// <summary>
        /// Gets a count of the number of pages in the PDF document.
        /// </summary>
        public int PageCount => doc != null ? doc.GetPageCount() : 0;

        /// <summary>
        /// Gets the value indicating whether the PDF document has been modified.
        /// </summary>
        public bool IsModified => doc != null && doc.IsModified();

        #endregion

        #region Constructor(s) & Destructor

        internal PDFtronFile(string input_path, string password = "")
        {
            try
            {
                PDFNetLoader.Instance().PDFNetInitialise();
                if (input_path != null)
                {
                    file_path = input_path;
                    docpassword = password;
                    doc = new PDFDoc(input_path);
                    doc.InitSecurityHandler(docpassword);
                    undoManager = doc.GetUndoManager();
                }
            }
            catch (Exception ex)
            {
                CommunicationService.submitErrorReport(ex);
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                draw?.Dispose();
                draw = null;

                // The snapshots are discarded before the document is closed, because they belong
                // to this document.
                undoManager?.DiscardAllSnapshots();
                undoManager?.Dispose();

                doc?.Close();
                doc?.Dispose();
                doc = null;
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Public Write/Save/Close/Etc. Methods

        /// <summary>
        /// Allows internal logic to check in with external factors, for the possibility of having to break early
        /// (both transparently, and raising triggering related methods).
        /// </summary>
        /// <returns></returns>
        private bool IsCancellationPending()
        {
            return delegateCancelPending != null && delegateCancelPending();
        }

        /// <summary>
        /// Saves the PDF document to the source file or the specified output path.
        /// </summary>
        /// <param name="output_path">Path to save the PDF to (defaults to the source path).</param>
        /// <param name="incremental">Indicates whether to incrementally save the document.</param>
        /// <exception cref="Exception">Throws an exception if saving fails.</exception>
        public void Save(string output_path = null, bool incremental = false)
        {
            try
            {
                SaveBegin?.Invoke(this, new EventArgs());
                doc.Lock();
                try
                {
                    if (output_path == null || output_path == file_path)
                    {
                        // e_remove_unused rewrites the whole file, while e_incremental appends the
                        // changes to the end of the existing file.
                        doc.Save(incremental ? SDFDoc.SaveOptions.e_incremental : SDFDoc.SaveOptions.e_remove_unused);
                    }
                    else doc.Save(output_path,
                        incremental ? SDFDoc.SaveOptions.e_incremental : SDFDoc.SaveOptions.e_remove_unused);
                }
                finally
                {
                    // Unlocked also when Save throws, so the document does not stay locked.
                    doc.Unlock();
                }
                SaveFinalised?.Invoke(this, new CompletedEventArgs {IsSuccessful = true});
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the PDF document to a specified stream.
        /// </summary>
        /// <param name="stream">The target stream for saving.</param>
        /// <param name="flushStream">If true, flushes the stream after saving.</param>
        /// <exception cref="Exception">Throws an exception if saving fails.</exception>
        public void Save(Stream stream, bool flushStream = true)
        {
            try
            {
                SaveBegin?.Invoke(this, new EventArgs());

                doc.Lock();
                try
                {
                    doc.Save(stream, SDFDoc.SaveOptions.e_remove_unused);
                    if (flushStream) stream.Flush();
                }
                finally
                {
                    doc.Unlock();
                }

                SaveFinalised?.Invoke(this, new CompletedEventArgs {IsSuccessful = true});
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Closes and disposes of the PDF document. Recommmended when the PDF document is no longer needed, to
        /// safeguard against having resources locked by this API/DLL.
        /// </summary>
        /// <exception cref="Exception">Throws an exception if closing fails.</exception>
        public void Close()
        {
            try
            {
                draw?.Dispose();
                draw = null;

                doc?.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Undo the most-recent change. This requires that previous changes have been tracked by PDFtron,
        /// which is achieved by calling undoManager.TakeSnapshot() before making edits; for example, in various methods
        /// used for redaction, flattening, etc.
        /// </summary>
        /// <exception cref="Exception">Throws an exception if the operation fails.</exception>
        internal void Undo()
        {
            // Undo only does something after a TakeSnapshot call has been made by one of the
            // marking or flattening methods.
            if (undoManager?.CanUndo() ?? false)
            {
                doc.Lock();
                undoManager.Undo();
                doc.Unlock();
            }
        }

        /// <summary>
        /// Marks the source PDF content, using the provided search results, for redaction.
        /// Redaction will only occur when the PDF has been persisted (saved) to disk, or a memory buffer.
        /// To apply redaction in-place (str. Document), call this API, then Save the PDF document to the source path.
        /// </summary>
        /// <param name="searchResults">A collection of search results, to mark for redaction.</param>
        internal void MarkForRedaction(SearchResults searchResults)
        {
            doc.Lock();
            // The snapshot is taken before any change, so Undo brings back the state from before
            // this whole batch of marks.
            undoManager.TakeSnapshot();
            doc.Unlock();
            doc.Redact(searchResults);
        }

        /// <summary>
        /// Marks the source PDF content using the provided search results. Marked results can then be have annotation data serialised (stored in a Custom Data object/element).
        /// Annotation data can then be redacted later when desired (and an overlay be applied for visual indication).
        /// </summary>
        /// <param name="searchResults">A collection of search results, to mark.</param>
        internal void MarkWithAnnotations(SearchResults searchResults)
        {
            doc.Lock();
            undoManager.TakeSnapshot();
            doc.Unlock();

            foreach (SearchResult item in searchResults)
            {
                // Results that are excluded get no annotation, and their Annot property stays as
                // it was.
                if (item.ExcludeFromRedaction) continue;

                Rect rect = item.BoundsRect;
                Square square = Square.Create(doc, rect);

                square.SetColor(new ColorPt(1, 0, 0));
                // The second argument, 3, is the number of colour components, meaning RGB.
                square.SetInteriorColor(
                    new ColorPt(item.OverlayColor.R / 255.0, item.OverlayColor.G / 255.0, item.OverlayColor.B / 255.0),
                    3);
                square.SetOpacity(0.8);
                square.RefreshAppearance();

                var searchHitAsJson = JsonConvert.SerializeObject(item,
                    Newtonsoft.Json.Formatting.None,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });
                // The hit is stored as Base64 JSON under "srpp". ConvertAnnotations2SearchResults
                // uses this tag to recognise the annotations this code created.
                square.SetCustomData("srpp", searchHitAsJson.Base64Encode());
                doc.Lock();
                var page = doc.GetPage(item.Page);
                page.AnnotPushBack(square);
                doc.Unlock();
                // Keeping a reference to the annotation lets the caller find the Square that was
                // made for this hit.
                item.Annot = square;
            }
        }

        /// <summary>
        /// Marks the source PDF content using the provided search results. Marked results can then be have annotation data serialised (stored in a Custom Data object/element).
        /// Annotation data can then be redacted later when desired (and an overlay be applied for visual indication).
        /// </summary>
        /// <param name="searchResults">A collection of search results, to mark.</param>
        internal void MarkWithRedactionAnnotations(SearchResults searchResults)
        {
            doc.Lock();
            undoManager.TakeSnapshot();
            doc.Unlock();

            foreach (SearchResult item in searchResults)
            {
                if (item.ExcludeFromRedaction) continue;

                Rect rectangle = item.BoundsRect;

                doc.LockRead();
                // Unlike MarkWithAnnotations, the page is looked up before the annotation is
                // created. The item's Annot is not set here.
                var page = doc.GetPage(item.Page);
                doc.UnlockRead();

                Redaction redaction = Redaction.Create(doc, rectangle);
                redaction.SetColor(new ColorPt(1, 0, 0));
                redaction.SetInteriorColor(
                    new ColorPt(item.OverlayColor.R / 255.0, item.OverlayColor.G / 255.0, item.OverlayColor.B / 255.0),
                    3);
                redaction.SetOverlayText(item.OverlayString);
                redaction.RefreshAppearance();

                var searchHitAsJson = JsonConvert.SerializeObject(item,
                    Newtonsoft.Json.Formatting.None,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });
                redaction.SetCustomData("srpp", searchHitAsJson.Base64Encode());
                doc.Lock();
                page.AnnotPushBack(redaction);
                doc.Unlock();
            }
        }

        /// <summary>
        /// Converts the searchresult-annotations in the current document, to searchresult objects.
        /// Any documents that have redactions/annotations, can be inspected via this method. Only proper
        /// annotations (those that have the srpp custom data tag) are marked as such.
        /// </summary>
        /// <param name="searchResults">The SearchResults object reference to add the found annotations to.</param>
        /// <param name="excludeByDefault">Whether or not the resultant SearchResults should be marked as excluded
        /// from future operations, by default.</param>
        internal void ConvertAnnotations2SearchResults(SearchResults searchResults, bool excludeByDefault = false, EventHandler<GenericProgressEventArgs> Progress = null, CancellationToken? cancelToken = null)
        {
            var tmp = doc.ConvertAnnotations2SearchResults(excludeByDefault, Progress, cancelToken);
            foreach (SearchResult result in tmp) searchResults.Add(result);
        }

        /// <summary>
        /// Searches the PDF document for a specific string (case-insensitive), and adds results to SearchResults.
        /// </summary>
        /// <param name="needle">The string to search for.</param>
        /// <param name="searchResults">The SearchResults to add the search results to.</param>
        /// <param name="excludeByDefault">Whether or not the found searchresults should be excluded from future operations by default.</param>
        internal void Search(string needle, SearchResults searchResults, bool excludeByDefault = false, CancellationToken? cancelToken = null)
        {
            // A blank needle or a null results collection returns without doing anything.
            if (string.IsNullOrWhiteSpace(needle) || searchResults == null) return;

            List<SearchRequest> searchRequests = new List<SearchRequest>()
                {new SearchRequest {Needle = needle, ExcludeByDefault = excludeByDefault}};
            Search(searchRequests, searchResults, cancelToken);
        }

        /// <summary>
        /// Searches the PDF for multiple strings (case-insensitive), and puts the results in the provided SearchResults.
        /// </summary>
        /// <param name="needles">List of strings to search for.</param>
        /// <param name="searchResults">The SearchResults to append search results to.</param>
        /// <param name="excludeByDefault">Whether or not the found searchresults should be excluded from future operations by default.</param>
        /// <param name="resultgroup">The SearchResultGroup that searchresults should be marked as.</param>
        internal void Search(List<string> needles, SearchResults searchResults, bool excludeByDefault = false,
            SearchResultGroups resultgroup = SearchResultGroups.Søgning, CancellationToken? cancelToken = null)
        {
            var searchRequests = new List<SearchRequest>();
            foreach (var needle in needles)
                searchRequests.Add(new SearchRequest
                {
                    Needle = needle, DefaultResultGroup = resultgroup, ExcludeByDefault = excludeByDefault
                });

            Search(searchRequests, searchResults, cancelToken);
        }

        /// <summary>
        /// Abstracted method for searching the source pdf file, based on parameters provided by the SearchRequest object.
        /// Results are placed into the SearchResults parameter collection (which will need to be instance initialised prior).
        /// </summary>
        /// <param name="searchRequest">A search request consisting of search criteria(s), and optionally the target search result type.</param>
        /// <param name="searchResults">A collection, for which to place the search results for, prior to the Search API call.</param>
        /// <exception cref="Exception">Throws an exception if the search fails.</exception>
        internal void Search(SearchRequest searchRequest, SearchResults searchResults, CancellationToken? cancelToken = null)
        {
            var searchRequests = new List<SearchRequest>() {searchRequest};

            Search(searchRequests, searchResults, cancelToken);
        }

        /// <summary>
        /// Abstracted method for searching the source PDF file, based on parameters provided by the list of SearchRequest object instances.
        /// Results are placed into the SearchResults parameter collection.
        /// </summary>
        /// <param name="searchRequests">List of search requests, consisting of search criteria(s), and optionally the target search result type to use.</param>
        /// <param name="searchResults">A collection, for which to place the search results after the search declared in this method is completed.</param>
        /// <exception cref="Exception">Throws an exception if the search fails.</exception>
        internal void Search(List<SearchRequest> searchRequests, SearchResults searchResults, CancellationToken? cancelToken = null)
        {
            if (searchRequests == null || searchRequests.Count == 0 || searchResults == null) return;

            try
            {
                // Progress is reported through SearchProgress. A PDFNetException is reported and
                // swallowed, so the caller may get only partial results.
                doc?.Search(searchRequests, searchResults, SearchProgress, cancelToken);
            }
            catch (PDFNetException ex)
            {
                CommunicationService.submitErrorReport(ex);
            }
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Converts a pdftron.PDF.Rect object, to a System.Drawing.RectangleF, considering the provided page rotation.
        /// </summary>
        /// <param name="rect">The source pdftron.PDF.Rect object.</param>
        /// <param name="pageRotation">The page rotation (0, 90, 180, 270 degrees).</param>
        /// <returns>The resulting system.Drawing.RectangleF object.</returns>
        internal static RectangleF ConvertRect2Bounds(Rect rect, Page.Rotate pageRotation = 0)
        {
            // pageRotation is not used. x1 and y1 go straight into X and Y, so no axis is flipped
            // or rotated.
            RectangleF rectangleF =
                    new RectangleF((float) rect.x1, (float) rect.y1, (float) rect.Width(), (float) rect.Height());
            return rectangleF;

        }

        /// <summary>
        /// Converts a System.Drawing.RectangleF object, to a pdftron.PDF.Rect object.
        /// </summary>
        /// <param name="rectangleF">The source system.Drawing.RectangleF object.</param>
        /// <returns>The pdftron.PDF.Rect object as a result.</returns>
        internal static Rect ConvertBounds2Rect(RectangleF rectangleF)
        {
            // This is the inverse of ConvertRect2Bounds. For example, X=10, Y=20, W=100, H=50
            // gives Rect(10, 20, 110, 70).
            var rect = new Rect(rectangleF.X, rectangleF.Y, rectangleF.X + rectangleF.Width, rectangleF.Y + rectangleF.Height);

            return rect;
        }

        /// <summary>
        /// Converts an incoming HTML file to a PDF, using the provided file paths.
        /// </summary>
        /// <param name="html_path">The input HTML path.</param>
        /// <param name="output_path">The output file path.</param>
        /// <returns>The output path to the newly created PDF file.</returns>
        internal static string ConvertHTML2PDF(string html_path, string output_path)
        {

            try
            {
                using (var doc = new PDFDoc())
                {
                    var pdf = new HTML2PDF();

                    pdf.SetPaperSize(PrinterMode.PaperSize.e_a4);

                    pdf.SetPDFCompression(true);
                    pdf.InsertFromURL(html_path);

                    if (pdf.Convert(doc))
                    {
                        var log = pdf.GetLog();
                        doc.Save(output_path, SDFDoc.SaveOptions.e_linearized);
                    }
                }
            }
            catch (PDFNetException ex)
            {
                CommunicationService.submitErrorReport(ex);
            }
            // The output path is returned even when conversion failed or no file was written, so
            // callers must check that the file exists.
            return output_path;
        }

        /// <summary>
        /// Converts a PDF page to a Bitmap image.
        /// </summary>
        /// <param name="pageNumber">The page number to convert.</param>
        /// <param name="pageHeight">(OUT) The page's height.</param>
        /// <param name="pageWidth">(OUT) The page's width.</param>
        /// <returns>A Bitmap image of the PDF page.</returns>
        internal System.Drawing.Bitmap ConvertPage2Image(int pageNumber, out double pageHeight, out double pageWidth)
        {
            // An out-of-range page returns null with both sizes set to -1, so callers can tell a
            // failure apart from a real page.
            if (pageNumber < 1 || pageNumber > doc.GetPageCount())
            {
                pageHeight = -1;
                pageWidth = -1;
                return null;
            }

            // The PDFDraw is created once and reused for every page. Dispose and Close release it.
            if (draw == null)
            {
                draw = new PDFDraw();
                // 300 dpi gives an A4 page of 595x842 points a bitmap of about 2480x3508 pixels.
                draw.SetDPI(300);
            }

            var page = doc.GetPage(pageNumber);
            pageHeight = page.GetPageHeight();
            pageWidth = page.GetPageWidth();
            var bitmap = draw.GetBitmap(page);
            return bitmap;
        }

        /// <summary>
        /// Converts the PDF document to an image-based PDF file, within which there are no vectors, texts, annotations or redactions --- just bitmaps, at 300dpi.
        /// </summary>
        /// <param name="dstFilePath">The output path of the file to create.</param>
        /// <param name="pageNumbers">One-based list of page numbers, to limit the conversion procedure to.</param>
        /// <returns>Path to the file, once created.</returns>
        internal string ConvertToImagePDF(string dstFilePath, List<int> pageNumbers = null, EventHandler<GenericProgressEventArgs> Progress = null)
        {
            var doc = new PdfDocument();
            doc.PageSettings.Margins.All = 0;
            PdfSection section;
            if (doc.Sections != null && doc.Sections.Count > 0) section = doc.Sections[0];
            else section = doc.Sections.Add();

            int count = this.PageCount;
            List<int> pages;

            if (pageNumbers == null) pages = Enumerable.Range(1, count).ToList();
            else pages = pageNumbers.Where(p => p >= 1 && p <= count).ToList(); 

            int n = pages.Count;
            for (int i = 0; i < n; i++)
            {
                if (IsCancellationPending()) break;

                int pageNumber = pages[i];
                double height, width;
                PdfBitmap pdfimage = new PdfBitmap(ConvertPage2Image(pageNumber, out height, out width));
                // width and height come from the source page in PDF points, so each output page
                // has the same physical size as its source page, whatever the bitmap resolution.
                SizeF pageSize = new SizeF((float) width, (float) height);

                // The first page sets the size of the first section. Any later change of page size
                // opens a new section, so pages of mixed sizes each keep their own size.
                if (doc.Sections.Count == 1 && doc.Pages.Count == 0) section.PageSettings.Size = pageSize;
                else if (section.PageSettings.Size != pageSize)
                {
                    section = doc.Sections.Add();
                    section.PageSettings.Size = pageSize;
                }

                var page = section.Pages.Add();

                pdfimage.Quality = 85; // Jpegquality
                pdfimage.Draw(page, new RectangleF(0, 0, pageSize.Width, pageSize.Height));
                // The 300 dpi page bitmap is drawn into the page, so it is released at once.
                pdfimage.Dispose();

                GenericProgress?.Invoke(this, new GenericProgressEventArgs {Current = (i + 1), Maximum = n, Minimum = 0, IsSuccessful = true});
                Progress?.Invoke(this, new GenericProgressEventArgs {Current = (i + 1), Maximum = n, Minimum = 0, IsSuccessful = true});
            }
            doc.Save(dstFilePath);
            doc.Close(true);
            return dstFilePath;
        }

        /// <summary>
        /// Converts source pdf to a PDF/A compliant pdf. Caller must delete any temp file created after use.
        /// (return value is null on failure).
        /// </summary>
        /// <param name="fullPath">Source to convert from.</param>
        /// <param name="password">Optional doc password, if any.</param>
        /// <returns>New file location upon success (temp, with new GUID as filename). Null on fail.</returns>
        internal static string Convert2PDFA(string fullPath, string password = "")
        {
            var newPathAndFile = EasyPDF.Configuration.GetUniqTempFilename(".pdf");

            try
            {
                PDFNetLoader.Instance().PDFNetInitialise();
                // Level 3B conformance. If conversion fails, the catch below deletes the partial
                // output and returns null.
                using (PDFACompliance pdfaconv = new PDFACompliance(true, fullPath, password, PDFACompliance.Conformance.e_Level3B, null, 10, false))
                {
                    pdfaconv.SaveAs(newPathAndFile, false);
                }
            }
            catch (Exception)
            {
                EasyPDF.Configuration.DeleteTempFile(newPathAndFile); // If still present, as it may be zero length etc.
                newPathAndFile = null; // To ensure a caller can detect a failure to convert to PDF/A - no file is created in such a scenario.
            }

            return newPathAndFile;
        }

        /// <summary>
        /// Converts the given PDF file to a PDF/A compliant PDF, if it does not already comply.
        /// If the source PDF file is modified, a temporary file is created and used. Caller must delete any temp file created after use.
        /// </summary>
        /// <param name="pdfFile">The PDF file, to convert.</param>
        /// <returns></returns>
        internal static string Convert2PDFA(PDFfile pdfFile)
        {
            string temp_src_file;

            if (pdfFile == null || string.IsNullOrWhiteSpace(pdfFile.OriginalFullPathName)) return null;

            // Unsaved edits must be in the file that is converted, so a modified document is first
            // written to a temp file.
            if (pdfFile.IsModified)
            {
                temp_src_file = EasyPDF.Configuration.GetUniqTempFilename(".pdf");
                // On-load PDF/A conversion is turned off during SaveAs so that saving does not
                // call back into this conversion.
                bool convertToPDFA = pdfFile.ConvertToPDFA;
                if (pdfFile.ConvertToPDFA) pdfFile.ConvertToPDFA = false; // To disable on-load conversion, to avoid a potentially recursive call
                pdfFile.SaveAs(temp_src_file);
                pdfFile.ConvertToPDFA = convertToPDFA; // ...but can retain the flag, on the "real" PDF
            }
            else temp_src_file = pdfFile.OriginalFullPathName;

            // When the document was modified, the temp source file is not deleted here.
            string converted_file = Convert2PDFA(temp_src_file, pdfFile.Password);

            return converted_file;
        }

        /// <summary>
        /// Resizes (if needed) the pages of the PDF file, that are not A4 in size, to A4 paper format.
        /// </summary>
        internal void ResizeToA4()
        {
            doc.ResizeToA4();
        }

        /// <summary>Performs OCR on the PDF, and overlays the recognised texts as text-lines. Original vectors will be retained, as visually intended; replaced other vectors (on-page/pixel based), will be lost.</summary>
        /// <param name="ocrLang">Language of the PDF's on-page/pixel based content, that will be scanned.</param>
        internal void OCR(string ocrLang = "dan")
        {
             if (doc == null || string.IsNullOrEmpty(ocrLang)) return;

            try
            {
                // Pages with vectors are rasterised into a separate image PDF, OCR'd, and their text overlaid first
                OCRVectors(ocrLang);

                // Overlay page-getter prep: First save as file
                string filename = Configuration.GetUniqTempFilename(".pdf");
                doc.Lock();
                // The OCR routine works on a file and not on this PDFDoc, so the current state,
                // including unsaved edits, is written to a temp file first.
                doc.Save(filename, SDFDoc.SaveOptions.e_remove_unused);
                doc.Unlock();

                // The saved copy is OCR'd, and its text is then overlaid onto the pages of this document
                PDFfile ocrFile = new PDFfile(filename);
                ocrFile.MustOCRScan = true;
                ocrFile.OCRLanguage = ocrLang;
                var easypdf = new EasyPDFMethods();
                easypdf.OCRscanPDF(ref ocrFile, ocrLang);
                ocrFile.Save();
                ocrFile.Close();

                using (PDFDoc ocr_doc = new PDFDoc(filename))
                {
                    ocr_doc.InitSecurityHandler();
                    var itr = ocr_doc.GetPageIterator();
                    // OCR pages are matched to this document by page number, which assumes the OCR
                    // step neither adds nor removes pages.
                    while (itr.HasNext())
                    {
                        if (IsCancellationPending()) break;
                        ImportTextAsTextOverlay(itr.GetPageNumber(), itr.Current());
                        itr.Next();
                    }
                }
            }
            catch (Exception ex)
            {
                CommunicationService.submitErrorReport(ex);
            }
        }

        /// <summary>
        /// Puts a clone of each dirty (==has vectors) page, of the active document, into a new scratch document, and performs OCR on the text, for overlay injection onto
        /// the source document
        /// </summary>
        /// <param name="ocrLang">Language of the PDF's on-page/pixel based content, that will be scanned.</param>
        /// <returns>One-based page numbers of the pages for which vectors are present in the source PDF file.</returns>
        internal List<int> OCRVectors(string ocrLang = "dan")
        {
            if (doc == null) return null;

            // Find interesting pages...
            List<int> pageNumbers = GetPagenumbersIncludingVectors();
            if (IsCancellationPending()) return null;

            // Save off the pages
            string filename = Configuration.GetUniqTempFilename(".pdf");
            // Only the pages that contain vectors are rasterised. An empty list still gives a
            // document with no pages, and the loop below then does nothing.
            ConvertToImagePDF(filename, pageNumbers);

            // OCR them, using EasyPDFMethods
            PDFfile ocrFile = new PDFfile(filename);
            ocrFile.MustOCRScan = true;
            ocrFile.OCRLanguage = ocrLang;
            var easypdf = new EasyPDFMethods();
            easypdf.delegateCancelPending = IsCancellationPending; // This delegate allows the routed call to monitor if the user wants to break, mid-operation (The EasyPDF API has its own such method)
            easypdf.OCRscanPDF(ref ocrFile, ocrLang);
            int n = ocrFile.PageCount;
            ocrFile.Save();
            ocrFile.Close();

            // Stop here if the OCR result has fewer pages than were sent, because the loop below
            // matches OCR page i+1 to pageNumbers[i] by position.
            if (n < pageNumbers.Count) return null;

            using (PDFDoc ocr_doc = new PDFDoc(filename))
            {
                ocr_doc.InitSecurityHandler();
                for (int i = 0; i < pageNumbers.Count; i++)
                {
                    if (IsCancellationPending()) break;
                 
                    ocr_doc.LockRead();
                    var page = ocr_doc.GetPage(i + 1);
                    ocr_doc.UnlockRead();

                    // pageNumbers is sorted, so page i+1 of the image PDF belongs to source page
                    // pageNumbers[i]; ConvertToImagePDF keeps that order and drops no page when it
                    // is handed valid page numbers.
                    ImportTextAsTextOverlay(pageNumbers[i], page);
                }
            }

            return pageNumbers;
        }

        /// <summary>
        /// Scans the PDF doc, and gathers one-based page numbers for pages that (also) have vectors on the PDF page.
        /// </summary>
        /// <returns></returns>
        internal List<int> GetPagenumbersIncludingVectors()
        {
            List<int> pages = new List<int>();

            if (doc == null) return pages;

            try
            {
                doc.LockRead();
                var itr = doc.GetPageIterator();
                while (itr.HasNext())
                {
                    if (IsCancellationPending()) break;

                    Page page = itr.Current();
                    bool has_vectors = false;
                    using (ElementReader reader = new ElementReader())
                    {
                        reader.Begin(page);
                        Element element;
                        while ((element = reader.Next()) != null)
                        {
                            // One path element is enough to mark the page, so reading stops at the
                            // first one found.
                            if (element.GetType() == Element.Type.e_path) // Note, these are literally vector paths
                            {
                                has_vectors = true;
                                break;
                            }
                        }

                        reader.End();
                    }

                    if (has_vectors) pages.Add(page.GetIndex());

                    itr.Next();
                }

                // GetIndex values come in page order already. The sort makes sure of the ascending
                // order that OCRVectors needs to line up its pages.
                pages.Sort();
            }
            finally
            {
                doc.UnlockRead();
            }

            return pages;
        }

        /// <summary>
        /// Overlays the content of the provided Page object, where it does not already exist, onto the page
        /// in this document, at the defined page number, without altering the size of the contents provided (default: Unaltered).
        /// </summary>
        /// <param name="pageNumber">The page number to overlay onto.</param>
        /// <param name="ocrPage">The page to extract content from (for overlay).</param>
        internal void ImportTextAsTextOverlay(int pageNumber, Page ocrPage)
        {
            if (doc == null || ocrPage == null) return;

            try
            {
                doc.Lock();
                Page page = doc.GetPage(pageNumber);
                // The doc.Unlock in the finally block also runs on this early return, so the lock
                // taken above is always released.
                if (page == null) return;

                // The word boxes are taken from the page before the overlay is written, so they
                // hold only the page's own text and none of the text being added.
                TextExtractor textExtractor = new TextExtractor();
                textExtractor.Begin(page);

                List<Rect> rectList = new List<Rect>();
                for (TextExtractor.Line line = textExtractor.GetFirstLine(); line.IsValid(); line = line.GetNextLine())
                for (TextExtractor.Word word = line.GetFirstWord(); word.IsValid(); word = word.GetNextWord())
                {
                    var rect = word.GetBBox();
                    rectList.Add(rect);
                }

                ArrayList pageList = new ArrayList();
                pageList.Add(ocrPage);
                // ImportPages copies the OCR page into this document, because ElementReader and
                // ElementWriter must work on objects that belong to the same document.
                ArrayList importPages = doc.ImportPages(pageList);

                using (ElementReader elementReader = new ElementReader())
                using (ElementWriter elementWriter = new ElementWriter())
                {
                    elementReader.Begin((Page)importPages[0]);
                    elementWriter.Begin(page,
                        ElementWriter.WriteMode.e_overlay, false); // Content of src goes over the page
                    Element element;
                    while ((element = elementReader.Next()) != null)
                    {
                        // Image elements are skipped, so only the OCR text and vectors reach the
                        // page and the original pixels are not drawn a second time.
                        if (element.GetType() != Element.Type.e_image) // Exclude images from being added/overlayed, as desired
                        {

                            // Filter out any overlapping content (text is often missing ToUnicode CMAPS on subsituted characters it fails to detect), to allow
                            // original text to remain selectable (our the best likeness we can strive for) instead.
                            if (element.GetType() == Element.Type.e_text)
                            {
                                Rect bbox = new Rect();
                                element.GetBBox(bbox);

                                // Keep the OCR text element only when its bounding box overlaps no
                                // word the page already has, so existing text stays selectable and
                                // no text is doubled.
                                if (rectList.Exists(r => new Rect().IntersectRect(r, bbox))) continue;
                            }

                            elementWriter.WriteElement(element);
                        }
                    }

                    elementWriter.End();
                    elementReader.End();
                }
            }
            finally
            {
                doc.Unlock();
            }
        }

        /// <summary>
        /// Merges the given list of source PDF files, and save to the given destination path as a separate file.
        /// </summary>
        /// <param name="srcFiles">The source file locations.</param>
        /// <param name="dstFilePath">The destination (created) file location.</param>
        /// <param name="doubleSided">Whether to support double-sided print layouts by doing odd (vs even) page-counts after each participating document.</param>
        /// <param name="importBookmarks">Whether to include bookmarks from each participating document, for the aggregate resultant file.</param>
        internal static void MergePDFs(List<string> srcFiles, string dstFilePath, bool doubleSided = false,
            bool importBookmarks = true)
        {
            PDFNetLoader.Instance().PDFNetInitialise();
            try
            {
                using (PDFDoc mergedDoc = new PDFDoc())
                {
                    mergedDoc.InitSecurityHandler();

                    var n = srcFiles.Count;
                    for (int i = 0; i < n; i++)
                    {
                        if (File.Exists(srcFiles[i]))
                        {
                            using (PDFDoc docIn = new PDFDoc(srcFiles[i]))
                            {
                                ArrayList allPages = new ArrayList();
                                var itr = docIn.GetPageIterator();
                                while (itr.HasNext())
                                {
                                    allPages.Add(itr.Current());
                                    itr.Next();
                                }

                                // Before each file, an odd page count gets a blank page added, so
                                // every file starts on a recto (front) sheet in double-sided
                                // printing. For example, after 3 pages the blank page becomes page
                                // 4 and the next file starts on page 5.
                                if (doubleSided && mergedDoc.GetPageCount() % 2 != 0)
                                {
                                    // 595x842 points is A4 size at 72 points per inch.
                                    var blankPage = mergedDoc.PageCreate(new Rect(0, 0, 595, 842));
                                    blankPage.SetRotation(Page.Rotate.e_0);
                                    mergedDoc.PagePushBack(blankPage);
                                }

                                ArrayList importedPage = mergedDoc.ImportPages(allPages, importBookmarks);
                                var cnt = importedPage.Count;
                                for (int j = 0; j < cnt; j++)
                                    mergedDoc.PagePushBack((Page) importedPage[j]);
                            }
                        }
                    }

                    mergedDoc.Save(dstFilePath, SDFDoc.SaveOptions.e_remove_unused);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Merges the given list of source PDF files, and save to the given destination path as a separate file.
        /// Context is provided at the time of failure, to assist in remote diagnosis.
        /// </summary>
        /// <param name="srcFiles">The source file locations.</param>
        /// <param name="dstFilePath">The destination (created) file location.</param>
        /// <param name="doubleSided">Whether to support double-sided print layouts by doing odd (vs even) page-counts after each participating document.</param>
        /// <param name="importBookmarks">Whether to include bookmarks from each participating document, for the aggregate resultant file.</param>
        /// <param name="insertFilenamesAsNewBookmarks">Whether to insert the incoming merged document's filename into the bookmark collection, for the aggregate resultant file.</param>
        /// <param name="flattenAnnotations">Whether to flatten (redactions/annotations) in the aggregate resultant file.</param>
        internal static void MergePDFs(PDFfiles srcFiles, string dstFilePath, bool doubleSided = false,
            bool importBookmarks = true, bool insertFilenamesAsNewBookmarks = false,
            bool flattenAnnotations = false)
        {
            PDFNetLoader.Instance().PDFNetInitialise();
            try
            {
                using (PDFDoc mergedDoc = new PDFDoc())
                {
                    SentrySdk.AddBreadcrumb("PDFTron->MergePDF", "action", null,
                        new Dictionary<string, string>
                        {
                            {"dstFilePath", dstFilePath},
                            {"doubleSided", doubleSided ? "true" : "false"},
                            {"importBookmarks", importBookmarks ? "true" : "false"},
                            {"srcFiles.count", srcFiles.Count.ToString()}
                        });
                    mergedDoc.InitSecurityHandler();

                    var n = srcFiles.Count;
                    for (int i = 0; i < n; i++)
                    {
                        // The key includes the index, so each file gets its own context entry. All
                        // of them are removed after a successful save. If an exception is thrown,
                        // they are left in place and go along with the error report.
                        SentrySdk.ConfigureScope(scope =>
                            scope.Contexts["PDFTron_MergePDFs_file_idx" + i] =
                                (srcFiles[i].OriginalFullPathName, File.Exists(srcFiles[i].OriginalFullPathName)));

                        // Paths that do not exist are skipped without any error, so the merged
                        // file can have fewer parts than srcFiles.
                        if (File.Exists(srcFiles[i].OriginalFullPathName))
                        {
                            using (PDFDoc docIn = new PDFDoc(srcFiles[i].OriginalFullPathName))
                            {
                                if (doubleSided && mergedDoc.GetPageCount() % 2 != 0)
                                {
                                    var blankPage = mergedDoc.PageCreate(new Rect(0, 0, 595, 842));
                                    blankPage.SetRotation(Page.Rotate.e_0);
                                    mergedDoc.PagePushBack(blankPage);
                                }

                                // This is recorded before InsertPages, so it points to the first
                                // page of this file and not to the blank padding page.
                                var addedPageStartIndex = mergedDoc.GetPageCount() + 1;
                                mergedDoc.InsertPages(mergedDoc.GetPageCount() + 1, docIn, 1, docIn.GetPageCount(),
                                    importBookmarks ? PDFDoc.InsertFlag.e_insert_bookmark : PDFDoc.InsertFlag.e_none);

                                if (insertFilenamesAsNewBookmarks)
                                {
                                    // Add new bookmark of file name to first page of file in newly merged doc
                                    Bookmark b = Bookmark.Create(mergedDoc, srcFiles[i].OriginalFileName.Trim());
                                    Destination d = Destination.CreateFit(mergedDoc.GetPage(addedPageStartIndex));
                                    b.SetAction(pdftron.PDF.Action.CreateGoto(d));
                                    mergedDoc.AddRootBookmark(b);
                                }
                            }
                        }
                    }

                    // A failure to flatten is reported but does not stop the save, so the merged
                    // file is written even if its annotations are not flattened.
                    try
                    {
                        if (flattenAnnotations) mergedDoc.FlattenAnnotations();
                    }
                    catch (Exception ex)
                    {
                        CommunicationService.submitErrorReport(ex);
                    }

                    mergedDoc.Save(dstFilePath, SDFDoc.SaveOptions.e_remove_unused);
                }

                SentrySdk.ConfigureScope(scope =>
                {
                    for (int i = 0; i < srcFiles.Count; i++)
                        scope.Contexts.Remove("PDFTron_MergePDFs_file_idx" + i);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes one PDF per entry of the file's split list, holding the pages of its page list, into
        /// the destination folder under the entry's ResultingFilename (by default the file's name and
        /// the page list). An existing file is overwritten only when asked.
        /// </summary>
        /// <returns>The paths of the files written.</returns>
        internal static List<string> SplitPDF(PDFfile pdfFile, string destinationDirectory, bool overrideExisting = false,
            DelegateCancellationPending cancelPending = null)
        {
            var written = new List<string>();
            if (pdfFile?.SplitCollection == null) return written;

            PDFNetLoader.Instance().PDFNetInitialise();
            using (PDFDoc source = new PDFDoc(pdfFile.OriginalFullPathName))
            {
                source.InitSecurityHandler();
                foreach (SplitData split in pdfFile.SplitCollection)
                {
                    if (cancelPending != null && cancelPending()) break;

                    List<int> pages = PDFfile.ParsePagelist(split.Pagelist, source.GetPageCount());
                    if (pages == null)
                    {
                        split.StatusString = Resources.Resources.StatusError;
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(split.ResultingFilename))
                        split.ResultingFilename = Path.GetFileNameWithoutExtension(pdfFile.OriginalFullPathName) + " " + split.Pagelist + ".pdf";
                    string path = Path.Combine(destinationDirectory, split.ResultingFilename);
                    if (Path.GetExtension(path).ToLower() != ".pdf") path += ".pdf";
                    if (File.Exists(path) && !overrideExisting)
                    {
                        split.StatusString = Resources.Resources.ErrorFileInUse;
                        continue;
                    }

                    using (PDFDoc part = new PDFDoc())
                    {
                        foreach (int page in pages) part.PagePushBack(source.GetPage(page));
                        part.Save(path, SDFDoc.SaveOptions.e_remove_unused);
                    }
                    split.StatusString = Resources.Resources.StatusDone;
                    written.Add(path);
                }
            }
            return written;
        }

        /// <summary>
        /// Flattens the PDF document annotations, for redactions, comments, forms and signatures.
        /// Modifies the source PDF file in memory only; requires a call to Save(), to persist on-disk.
        /// </summary>
        internal void FlattenAnnotations()
        {
            try
            {
                doc.Lock();
                // The snapshot is taken before flattening, so Undo can restore the annotations.
                undoManager.TakeSnapshot();
                doc.FlattenAnnotations();
            }
            catch (Exception ex)
            {
                CommunicationService.submitErrorReport(ex);
            }
            finally
            {
                doc.Unlock();
            }
        }

        #endregion Public Static Methods
    }
}
