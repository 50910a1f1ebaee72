/*
 * Turns images, e-mail files (.msg/.eml) and HTML or SVG pages into new PDF files in
 * Configuration.appTempFolder and hands back the new path. ConvertFileToPDF picks a converter from
 * the lowercased extension, and a .pdf input is passed back unchanged. ConvertEmailToPDF extracts
 * the message with MsgReader and renders its HTML body through ConvertHtmlToPDF. It then feeds
 * each attachment back through these same methods, recursing for nested e-mails, and merges the
 * results with PDFfiles. For that merge it temporarily swaps the shared static
 * PDFfiles.delegateMergeFunction. HTML is rendered by the WebKit engine found in the qtbins
 * folder; images get one page per frame.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Syncfusion.Pdf;
using Syncfusion.HtmlConverter;
using System.Drawing;
using Syncfusion.Pdf.Graphics;
using MsgReader;
using System.Linq;
using Configuration = EasyPDF.Configuration;
using EasyPDF.Helpers.RedistributableChecker;
using PDFPlusPlus.Helpers;

namespace EasyPDF.Helpers
{
    public static class FileToPDF
    {
        /// <summary>
        /// Open-dialog filter made of label|pattern pairs joined by "|", giving three entries:
        /// graphics, e-mails, and all supported types. The last entry also lists .pdf, which
        /// ConvertFileToPDF accepts but ConvertableFileExtensions does not contain.
        /// </summary>
        public static string FileExtensionFilters
        {
            get
            {
                return PDFPlusPlus.Resources.Resources.OpenDialogAllGraphicsTypes + "|*.bmp;*.jpg;*.jpeg;*.png;*.gif;*.tif;*.tiff|"
                     + PDFPlusPlus.Resources.Resources.OpenDialogEMails + "|*.msg;*.eml|"
                     + PDFPlusPlus.Resources.Resources.OpenDialogAllSupported + "|*.pdf;*.eml;*.msg;*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tiff;*.tif;*.ico;*.htm;*.html;*.svg";
            }
        }

        public static bool IsFileConvertable(string filePath)
        {
            // Path.GetExtension keeps the leading dot, matching the entries in
            // ConvertableFileExtensions; a file without an extension yields "" and so returns
            // false.
            return IsExtensionConvertable(Path.GetExtension(filePath));
        }

        public static bool IsExtensionConvertable(string extension)
        {
            // Lowercasing makes ".JPG" match ".jpg". A ".pdf" extension returns false here,
            // because the list only holds formats that need converting.
            return ConvertableFileExtensions.Contains(extension.ToLower());
        }

        /// <summary>
        /// Folder name given to the HTML converter as WebKitPath in ConvertHtmlToPDF.
        /// </summary>
        internal static string qtbins = "QtBinaries";

        /// <summary>
        /// Lowercase, dot-prefixed extensions, matching what IsExtensionConvertable compares
        /// against after lowercasing its input.
        /// </summary>
        public static readonly string[] ConvertableFileExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".tif", ".ico", ".eml", ".msg", ".htm", ".html", ".svg" };
        /// <summary>
        /// The part of ConvertableFileExtensions whose conversion goes through the WebKit renderer
        /// in ConvertHtmlToPDF, either directly or after e-mail extraction.
        /// </summary>
        internal static readonly string[] ConvertableFileExtensionsQtDependant = new[] { ".eml", ".msg", ".htm", ".html", ".svg" };
        /// <summary>
        /// Convert files to PDF based on file format
        /// </summary>
        /// <param name="filePath">File to be converted</param>
        /// <param name="offlineMode">True to use offline conversion</param>
        /// <param name="convertAttachments">True to convert attachment from pdf list if file is msg or eml(email file)</param>
        /// <param name="landscape">True for setting landscape for converting image to pdf</param>
        /// <returns>File path to new converted file</returns>
        public static string ConvertFileToPDF(string filePath, bool offlineMode = false, bool convertAttachments = true, bool landscape = false)
        {
            // The switch has no default case, so an unlisted extension returns this empty string.
            // A missing file or a caught exception returns null instead, so callers must test for
            // both.
            string pdfFilePath = string.Empty;
            FileInfo file = new FileInfo(filePath);
            if (!file.Exists)
            {
                return null;
            }

            try
            {
                // FileInfo.Extension includes the dot and is lowercased so that ".PNG" reaches the
                // image case.
                switch (file.Extension.ToLower())
                {
                    case ".pdf":
                        {
                            // The caller gets the original file path back, not a copy in the temp
                            // folder.
                            pdfFilePath = filePath;
                            break;
                        }

                    case ".jpg":
                    case ".jpeg":
                    case ".png":
                    case ".gif":
                    case ".bmp":
                    case ".tiff":
                    case ".tif":
                    case ".ico":
                        {
                            pdfFilePath = ConvertImageToPDF(filePath, landscape);
                            break;
                        }

                    case ".msg":
                    case ".eml":
                        {

                            // Files that cannot be converted are always embedded as attachments on
                            // this path.
                            pdfFilePath = ConvertEmailToPDF(filePath, offlineMode, convertAttachments, true);
                            break;
                        }

                    case ".htm":
                    case ".html":
                    case ".svg":
                        {
                            // HTML and SVG are always rendered in portrait with no viewport width,
                            // unlike e-mail bodies, which are rendered 800 wide.
                            pdfFilePath = ConvertHtmlToPDF(filePath, false, offlineMode);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Exceptions from any converter are reported here and turned into null, including
                // the MsgReader error that ConvertEmailToPDF throws.
                CommunicationService.submitErrorReport(e);
                pdfFilePath = null;
            }

            return pdfFilePath;
        }

        /// <summary>
        /// Convert email and its attachments to PDF 
        /// </summary>
        /// <param name="msgFilePath">Email file path</param>
        /// <param name="offlineMode">True to use offline conversion</param>
        /// <param name="convertAttachmentsToPDF">True to convert all attachments to PDF if file format is eml. Default=true</param>
        /// <param name="attachIfNotConvertable">True to attach file if not convertable to PDF</param>
        /// <returns>File path to new converted file</returns>
        public static string ConvertEmailToPDF(string msgFilePath, bool offlineMode = false, bool convertAttachmentsToPDF = true, bool attachIfNotConvertable = true)
        {

            // Each call extracts into its own random subfolder, so a nested e-mail attachment
            // cannot overwrite files extracted from its parent message.
            string emailFileTempFolder = Path.Combine(Configuration.appTempFolder, Path.GetRandomFileName());

            if (!Directory.Exists(emailFileTempFolder))
            {
                Directory.CreateDirectory(emailFileTempFolder);
            }
            string convertedFileName = Configuration.GetUniqTempFilename(".pdf");

            // This static call sets the header CSS for MsgReader as a whole, and it runs again on
            // every conversion. It only takes effect because UseCustomHeaderStyle is set below.
            MsgReader.Reader.SetCustomHeaderStyle(
                "table.MsgReaderHeader {" +
                "   font-family: Arial;" +
                "   font-size: 12pt;" +
                "   width: 100%;" +
                "   border-top: 5px solid black;" +
                "   padding-top: 10px;" +
                "   padding-left: 1px;" +
                "}\n" +
                "tr.MsgReaderHeaderRow {" +
                "   min-height: 18px; vertical-align: top;" +
                "}\n" +
                "tr.MsgReaderHeaderRowEmpty {" +
                "}\n" +
                "td.MsgReaderHeaderRowLabel {" +
                "   font-weight: bold; white-space:nowrap;" +
                "   padding-right: 10px;" +
                "   min-width: 200px;" +
                "}\n" +
                "td.MsgReaderHeaderRowText {" +
                "   width: 100%;" +
                "}\n" +
                "div.MsgReaderContactPhoto {" +
                "   height: 250px; position: absolute; top: 20px; right: 20px;" +
                "}\n" +
                "div.MsgReaderContactPhoto > img {" +
                "   height: 100%;" +
                "}\n" +
                "table.MsgReaderInlineAttachment {" +
                "   width: 70px; display: inline; text-align: center; font-family: Arial; font-size: 12pt;" +
                "}");

            MsgReader.Reader reader = new MsgReader.Reader();
            reader.InjectHeaderAsIFrame = true;
            reader.UseCustomHeaderStyle = true;
            // Going by its use below, entry 0 is the extracted HTML body and every later entry is
            // an attachment path; empty entries are skipped. Hyperlinks are not generated.
            var result = reader.ExtractToFolder(msgFilePath, emailFileTempFolder, MsgReader.ReaderHyperLinks.None, null, null, false);

            // The reader reports failure through this message rather than by throwing. Raising it
            // as an exception lets ConvertFileToPDF's catch report it; a direct caller of this
            // method receives the exception.
            string error = reader.GetErrorMessage();
            if (!String.IsNullOrEmpty(error))
            {
                throw new Exception(error);
            }

            // With no body file, the method returns null before looking at any attachments.
            if (string.IsNullOrWhiteSpace(result[0]))
            {
                return null;
            }

            // An 800-wide viewport lays desktop-styled mail out wide and scales it down to the
            // page.
            string htmlFilePath = ConvertHtmlToPDF(result[0], false, offlineMode, 800);

            // The body PDF is the first document in the merge. It also carries, as embedded files,
            // the attachments that are not turned into pages.
            EasyPDF.PDFfile pdfFile = new EasyPDF.PDFfile(htmlFilePath);

            EasyPDF.PDFfiles pdfFiles = new EasyPDF.PDFfiles();
            pdfFiles.Add(pdfFile);

            try
            {
                // The loop starts at 1 because entry 0 is the body that was just rendered.
                for (int i = 1; i < result.Length; i++)
                {
                    if (!string.IsNullOrEmpty(result[i]))
                    {
                        string attachmentPdfFilePath = string.Empty;
                        switch (Path.GetExtension(result[i]).ToLower())
                        {
                            // PDF attachments are merged as they are, without converting.
                            case ".pdf":
                                attachmentPdfFilePath = result[i];
                                break;
                            case ".msg":
                            case ".eml":
                                // Nested mails recurse with the same flags, each in a fresh temp
                                // folder. When convertAttachmentsToPDF is false, this case leaves
                                // attachmentPdfFilePath empty and does not attach the file either.
                                if (convertAttachmentsToPDF)
                                {
                                    attachmentPdfFilePath = ConvertEmailToPDF(result[i], offlineMode, convertAttachmentsToPDF, attachIfNotConvertable);
                                }
                                break;
                            default:
                                // Example: with both flags true, a .png attachment becomes pages
                                // after the body, while a .docx, which is not in
                                // ConvertableFileExtensions, is embedded in the body PDF.
                                if (convertAttachmentsToPDF && IsFileConvertable(result[i]))
                                {
                                    // ConvertFileToPDF catches its own errors and returns null. A
                                    // failed attachment therefore fails the check below and is
                                    // neither merged nor attached.
                                    attachmentPdfFilePath = ConvertFileToPDF(result[i], false, true, false);
                                }
                                else
                                {
                                    if (attachIfNotConvertable)
                                    {
                                        pdfFile.AddAttachment(result[i]);
                                    }
                                }
                                break;
                        }

                        // This is empty for files that were attached or skipped, so only converted
                        // PDFs are opened.
                        if (!string.IsNullOrEmpty(attachmentPdfFilePath))
                        {
                            try
                            {
                                // If the produced PDF cannot be opened, the original attachment
                                // file is embedded instead, provided attachIfNotConvertable is
                                // set.
                                EasyPDF.PDFfile attachmentPdf = new PDFfile(attachmentPdfFilePath);
                                pdfFiles.Add(attachmentPdf);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                if (attachIfNotConvertable)
                                {
                                    pdfFile.AddAttachment(result[i]);
                                }
                            }
                        }
                    }
                }

                // delegateMergeFunction is static and shared. It is switched to
                // PDFtronFile.MergePDFs just for this merge and restored in finally, so other
                // merges get their previous function back even if Merge throws. Nested calls
                // finish their own swap and restore inside the loop, before the outer call swaps.
                PDFfiles.DelegateMergeFunction saveFunc = PDFfiles.delegateMergeFunction;
                PDFfiles.delegateMergeFunction = new EasyPDF.PDFfiles.DelegateMergeFunction(PDFtronFile.MergePDFs);
                try
                {
                    // Merge returns the path of the merged file, and that path becomes this
                    // method's result.
                    convertedFileName = pdfFiles.Merge(null, false, true, false, false, true, false);
                }
                finally
                {
                    PDFfiles.delegateMergeFunction = saveFunc;
                }
            }
            finally
            {
                // Closes the source documents once the merged file has been written, or the
                // conversion has failed.
                pdfFiles.CloseAll();
            }
            return convertedFileName;
        }



        /// <summary>
        /// Convert HTML to PDF file
        /// </summary>
        /// <param name="htmlPath">Html file path</param>
        /// <param name="landscape">True for setting landscape for converting to pdf</param>
        /// <param name="offlineMode">True to use offline conversion</param>
        /// <param name="pageWidth">Pagewidth for pdf file - set higher values to render smaller text for emails stylised for desktop (outlook) clients</param>
        /// <returns>File path to new converted file</returns>
        public static string ConvertHtmlToPDF(string htmlPath, bool landscape = false, bool offlineMode = false, int pageWidth = 0)
        {
            string tempDirectory = Configuration.appTempFolder;
            // A random file name in the app temp folder with ".pdf" appended.
            string newFilePath = Path.Combine(tempDirectory, Path.GetRandomFileName() + ".pdf");

            HtmlToPdfConverter htmlConverter = new HtmlToPdfConverter(HtmlRenderingEngine.WebKit);

            WebKitConverterSettings settings = new WebKitConverterSettings();
            settings.DisableWebKitWarning = true;
            settings.EnableOfflineMode = offlineMode;
            if (!offlineMode)
            {
                // When online, an extra delay of 700 is allowed before rendering, giving remote
                // content time to load.
                settings.AdditionalDelay = 700;
            }
            if (landscape)
            {
                settings.Orientation = PdfPageOrientation.Landscape;
            }
            else
            {
                settings.Orientation = PdfPageOrientation.Portrait;
            }
            // No single-page layout is applied, so long content runs over several pages.
            settings.SinglePageLayout = Syncfusion.Pdf.HtmlToPdf.SinglePageLayout.None;

            if (pageWidth > 0) //set higher values to render smaller text with smaller columns, images, etc. Needed especially for emails stiled for desktops.
            {
                // Only the viewport width is set; for example, e-mails pass 800. Zero or a
                // negative value leaves the converter default.
                settings.WebKitViewPort = new Size(pageWidth, 0);
            }


            settings.Margin.All = 30;

            // The rendering binaries are looked up in the qtbins folder, and temporary files go to
            // the app temp folder.
            settings.WebKitPath = qtbins;
            settings.TempPath = Configuration.appTempFolder;

            // Text lines and images are not split across page breaks.
            settings.SplitTextLines = false;
            settings.SplitImages = false;
            htmlConverter.ConverterSettings = settings;
            try
            {
                // The using block disposes the document even if Save throws.
                using (PdfDocument document = htmlConverter.Convert(htmlPath))
                {
                    // Readers open the file one page at a time, fitted to the window.
                    document.ViewerPreferences.PageLayout = PdfPageLayout.SinglePage;
                    document.ViewerPreferences.FitWindow = true;
                    document.Save(newFilePath);
                    document.Close(true);
                }
            }
            catch (Exception e)
            {
                // Failures are reported and give null, which ConvertEmailToPDF passes straight on
                // to PDFfile.
                CommunicationService.submitErrorReport(e);
                newFilePath = null;
            }

            return newFilePath;
        }

        /// <summary>
        /// Convert image to PDF file
        /// </summary>
        /// <param name="imageFilePath">Image file path</param>
        /// <param name="landscape">True for setting landscape for converting image to pdf</param>
        /// <returns>File path to new converted file</returns>
        public static string ConvertImageToPDF(string imageFilePath, bool landscape = false)
        {
            string tempDirectory = Configuration.appTempFolder;
            // Every call writes to a new random file in the app temp folder.
            string newFilePath = Path.Combine(tempDirectory, Path.GetRandomFileName() + ".pdf");
            try
            {
                using (PdfDocument document = new PdfDocument())
                {
                    //Increase the Top Margin
                    document.PageSettings.Margins.Top *= 2;

                    document.ViewerPreferences.FitWindow = true;
                    document.ViewerPreferences.PageLayout = PdfPageLayout.SinglePage;

                    // Each frame of a multi-frame image, such as a TIFF or GIF, gets its own page.
                    // The frame loop stops after 300 frames, so later frames are dropped.
                    using (PdfBitmap image = new PdfBitmap(imageFilePath))
                    {
                        // Get the number of available frames in the image
                        for (int i = 0; i < Math.Min(image.FrameCount, 300); i++)
                        {
                            // Set the frame
                            image.ActiveFrame = i;
                            // Orientation is chosen per frame before its page is added. Example: a
                            // 1200×800 frame whose physical width exceeds 600 gets a landscape
                            // page, and a 100×50 frame gets portrait unless landscape was
                            // requested.
                            if (landscape || (image.Width > 150 && image.PhysicalDimension.Width > 600 && image.Width > image.Height))
                            {
                                document.PageSettings.Orientation = PdfPageOrientation.Landscape;
                            }
                            else
                            {
                                document.PageSettings.Orientation = PdfPageOrientation.Portrait;
                            }

                            //Add a page
                            PdfPage page = document.Pages.Add();

                            //Get the height and width of the PDF page excluding the margins
                            float pageWidth = page.Size.Width - document.PageSettings.Margins.Left - document.PageSettings.Margins.Right;
                            // Usable area inside the margins; the top margin was doubled above, so
                            // pageHeight loses that extra space.
                            float pageHeight = page.Size.Height - document.PageSettings.Margins.Top - document.PageSettings.Margins.Bottom;

                            //Graphics
                            PdfGraphics graphics = page.Graphics;

                            // Width-to-height ratio, kept so that every resize below preserves the
                            // aspect.
                            float ratio = (float)image.Width / image.Height;
                            // The pixel size is used directly as the size to draw on the page.
                            SizeF resizeSize = new SizeF(image.Width, image.Height);

                            //to small imput, would make final image too small to read, set minimum size - 150px
                            if (resizeSize.Width < 150 || resizeSize.Height < 150)
                            {
                                // Small images are scaled up so that the smaller side becomes 150.
                                // Example: 40×80 gives width 150 and height 150/0.5 = 300; 100×50
                                // gives height 150 and width 300.
                                if (resizeSize.Width <= resizeSize.Height)
                                {
                                    resizeSize.Width = 150;
                                    resizeSize.Height = resizeSize.Width / ratio;
                                }
                                else
                                {
                                    resizeSize.Height = 150;
                                    resizeSize.Width = resizeSize.Height * ratio;
                                }
                            }
                            // Oversized images are shrunk to fit, bound by whichever side hits the
                            // limit first. Example: a 500×700 area and a 2000×1000 image give
                            // 700×2 = 1400 > 500, so the result is 500×250.
                            if (resizeSize.Width > pageWidth || resizeSize.Height > pageHeight)
                            {
                                if (pageHeight * ratio > pageWidth)
                                {
                                    resizeSize.Width = pageWidth;
                                    resizeSize.Height = resizeSize.Width / ratio;
                                }
                                else
                                {
                                    resizeSize.Height = pageHeight;
                                    resizeSize.Width = resizeSize.Height * ratio;
                                }
                            }

                            // The image is centered horizontally and drawn at the top of the
                            // usable area.
                            graphics.DrawImage(image, (pageWidth - resizeSize.Width) / 2, 0, resizeSize.Width, resizeSize.Height);
                        }
                    }

                    document.Save(newFilePath);
                    document.Close(true);
                }
            }
            catch (Exception e)
            {
                // On any failure the method returns null after reporting the error, even if a
                // partial file was saved.
                newFilePath = null;
                CommunicationService.submitErrorReport(e);
            }
            return newFilePath;
        }



        /// <summary>
        /// Check if all dependencies are met to use the class
        /// </summary>
        /// <returns>True if dependencies are met, false otherwise</returns>
        public static bool AreDependanciesFulfilled()
        {
            // Either the x64 or the x86 Visual C++ 2015 runtime is enough to return true.
            if (RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC_2015_CRT_x64)
                || RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC_2015_CRT_x86))
            {
                return true;
            }
            return false;
        }
    }
}
