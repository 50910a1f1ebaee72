/*
 * Drives PDFfile, EasyPDFMethods and their helpers end to end on small generated PDFs, then reads
 * the written results back with PdfPig or PdfSharp. The tests cover stamping annex lines and page
 * numbers, portrait and landscape page lists, XFDF annotation round trips, rotation, merging,
 * splitting by bookmarks or by size, and converting other file types. Each test builds its own
 * input files in the temp folder through TestPdf.
 */
using EasyPDF;
using EasyPDF.Helpers;
using PDFPlusPlus.Helpers;
using PdfSharp.Pdf.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class EasyPDFTests
    {
        [Fact]
        public void ProcessPDFStampsTheAnnexLinesAndNumbersThePagesFromTheOffset()
        {
            // PageRangeEnd 1 keeps the stamp on the first page. With PageNumberOffset 2 and
            // PageNumberFirst 5, numbering starts on the second page at 5, so "Body" gets 5 and
            // "End" gets 6.
            var file = new PDFfile(TestPdf.Create("Cover", "Body", "End"))
            {
                MustApplyStamp = true,
                AnnexLine = "Bilag",
                AnnexNumber = "3",
                SecondLine = "Sag 42",
                PageRangeEnd = 1,
                MustApplyPageNumbers = true,
                PageNumberOffset = 2,
                PageNumberFirst = 5
            };

            // ProcessPDF takes the file by ref and returns the path of the written output.
            string output = new EasyPDFMethods().ProcessPDF(ref file);

            var pages = TestPdf.PageTexts(output);
            Assert.Contains("Bilag 3", pages[0]);
            Assert.Contains("Sag 42", pages[0]);
            Assert.DoesNotContain("Bilag", pages[1]);
            Assert.Equal(new[] { "Body 5", "End 6" }, pages.Skip(1));
            // After processing, the PDFfile reports no unsaved changes.
            Assert.False(file.IsModified);
        }

        [Fact]
        public void TheCriminalLawSecondLineIsStampedAsTheActAndItsNumber()
        {
            // A SecondLine that holds JSON with criminalact and criminalactnumber is not stamped
            // verbatim. Its two values follow the annex line, giving "Bilag 2 Forhold 1" ahead of
            // the page's own text.
            var file = new PDFfile(TestPdf.Create("Body"))
            {
                MustApplyStamp = true,
                AnnexLine = "Bilag",
                AnnexNumber = "2",
                SecondLine = "{ \"criminalact\": \"Forhold\", \"criminalactnumber\": \"1\" }"
            };

            string output = new EasyPDFMethods().ProcessPDF(ref file);

            Assert.Equal("Bilag 2 Forhold 1 Body", TestPdf.PageTexts(output)[0]);
        }

        [Fact]
        public void AFileDisposedAfterARunIsStampedAgainKeepsItsNameOnReloadAndSplitsItsOwnList()
        {
            var file = new PDFfile(TestPdf.Create("P1", "P2", "P3")) { OriginalFileName = "Contract.pdf", MustApplyStamp = true, AnnexLine = "Bilag", AnnexNumber = "1" };
            // The file is processed once and then disposed. The second ProcessPDF call, Reload and
            // the split below all have to work on that same disposed instance.
            new EasyPDFMethods().ProcessPDF(ref file);
            file.Dispose();

            string output = new EasyPDFMethods().ProcessPDF(ref file);
            file.Reload();
            file.SplitCollection.Add(new SplitData { Pagelist = "2-3", ResultingFilename = "part.pdf" });
            // The split reads pages 2-3 of the reloaded file into part.pdf, using the entry added
            // to the file's own SplitCollection.
            var parts = PDFtronFile.SplitPDF(file, Path.GetDirectoryName(TestPdf.NewPath()), true);

            Assert.Contains("Bilag 1", TestPdf.PageTexts(output)[0]);
            Assert.Equal(3, file.PageCount);
            Assert.Equal("Contract.pdf", file.OriginalFileName);
            Assert.Equal(new[] { "P2", "P3" }, TestPdf.PageTexts(parts.Single()));
        }

        [Fact]
        public void AStampOnATurnedPageIsUprightAtTheTopRightOfThePageAsShown()
        {
            string path = TestPdf.Create("Body");
            // A Rotate of 90 turns the page as shown. The check below expects both stamp words
            // within 50 points of the right and top edges that PdfPig reports for the page.
            TestPdf.Modify(path, document => document.Pages[0].Rotate = 90);
            var file = new PDFfile(path) { MustApplyStamp = true, AnnexLine = "Bilag", AnnexNumber = "7" };

            string output = new EasyPDFMethods().ProcessPDF(ref file);

            using (var document = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                var page = document.GetPage(1);
                var stamp = page.GetWords().Where(w => w.Text == "Bilag" || w.Text == "7").ToList();
                // Exactly two matching words means the annex line is stamped only once.
                Assert.Equal(2, stamp.Count);
                Assert.All(stamp, w => Assert.True(w.BoundingBox.Right > page.Width - 50 && w.BoundingBox.Right < page.Width && w.BoundingBox.Top > page.Height - 50 && w.BoundingBox.Top < page.Height));
            }
        }

        [Fact]
        public void PagesAreLandscapeOrPortraitAsShownAndReadingTheirSizeLeavesTheFileAsItWas()
        {
            string path = TestPdf.Create("Portrait", "Landscape", "Turned", "Portrait");
            TestPdf.Modify(path, document =>
            {
                // An 842 by 595 media box is wider than tall, so page 2 is landscape by its size
                // and page 3 by its 90-degree turn. Pages 1 and 4 stay portrait, giving the
                // 1-based lists "2-3" and "1,4".
                document.Pages[1].MediaBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(0, 0), new PdfSharp.Drawing.XPoint(842, 595));
                document.Pages[2].Rotate = 90;
            });
            var file = new PDFfile(path);

            Assert.Equal("2-3", file.GetLandscapePagelist());
            Assert.Equal("1,4", file.GetPortraitPagelist());
            // Saving after the two page-list queries must leave no crop box on any page, so
            // measuring the pages does not change the file.
            file.Save();
            Assert.All(PdfReader.Open(path, PdfDocumentOpenMode.Import).Pages.Cast<PdfSharp.Pdf.PdfPage>(), page => Assert.False(page.HasCropBox));
        }

        [Fact]
        public void XfdfColoursOfAnotherProgramAreImportedAndExportedAsTheyWere()
        {
            string xfdf = TestPdf.NewPath(".xfdf");
            // The square carries both a stroke colour and an interior colour as hex strings, and
            // the export has to write both back unchanged.
            File.WriteAllText(xfdf, "<?xml version=\"1.0\"?><xfdf xmlns=\"http://ns.adobe.com/xfdf/\"><annots>"
                + "<square page=\"0\" name=\"a1\" rect=\"70,750,200,780\" color=\"#FF0000\" interior-color=\"#00FF80\"/></annots></xfdf>");
            var file = new PDFfile(TestPdf.Create("Body"));
            string exported = TestPdf.NewPath(".xfdf");

            file.ImportAnnotationsFromXfdfFile(xfdf, 0, 0, -1, false);
            file.ExportAnnotationsAsXfdfFile(exported);

            // Single requires exactly one square in the exported XFDF.
            var square = System.Xml.Linq.XDocument.Load(exported).Descendants().Single(e => e.Name.LocalName == "square");
            Assert.Equal("#FF0000", (string)square.Attribute("color"));
            Assert.Equal("#00FF80", (string)square.Attribute("interior-color"));
        }

        [Fact]
        public void TheBulkRunWritesEachProcessedFileToItsSaveAsName()
        {
            // The output goes into a random subfolder, so the save-as path differs from the input
            // path while keeping the same file name.
            string folder = Path.Combine(Path.GetDirectoryName(TestPdf.NewPath()), Path.GetRandomFileName(), "Processed");
            Directory.CreateDirectory(folder);
            var file = new PDFfile(TestPdf.Create("Body")) { MustApplyStamp = true, AnnexLine = "Bilag", AnnexNumber = "4" };
            file.SaveAsFilename = Path.Combine(folder, file.OriginalFileName);

            // The overload without ref writes to SaveAsFilename and returns that same path.
            Assert.Equal(file.SaveAsFilename, new EasyPDFMethods().ProcessPDF(file));
            Assert.Contains("Bilag 4", TestPdf.PageTexts(file.SaveAsFilename)[0]);
        }

        [Fact]
        public void RotatePagesTurnsOnlyTheListedPagesAndRefusesAnInvalidList()
        {
            string path = TestPdf.Create("P1", "P2", "P3");
            var file = new PDFfile(path);

            // "2-4" reaches past the third page and "3-2" runs backwards, so both return false.
            // The saved rotations 0, 90, 0 show that neither turned page 2; only the valid "2"
            // did.
            Assert.False(file.RotatePages("2-4", 90));
            Assert.False(file.RotatePages("3-2", 90));
            Assert.True(file.RotatePages("2", 90));
            file.Save();

            var rotations = PdfReader.Open(path, PdfDocumentOpenMode.Import).Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Rotate);
            Assert.Equal(new[] { 0, 90, 0 }, rotations);
        }

        [Fact]
        public void MergeOfTwoFilesGivesAllTheirPages()
        {
            // Merge calls through this static delegate, so the delegate must be set before Merge
            // runs, and it stays set for the rest of the process.
            PDFfiles.delegateMergeFunction = PDFtronFile.MergePDFs;
            var files = new PDFfiles { new PDFfile(TestPdf.Create("A1", "A2")), new PDFfile(TestPdf.Create("B1")) };

            // Even with a null first argument, the merged file holds every page of both files in
            // their given order.
            string merged = files.Merge(null, false, true, false, false);

            Assert.Equal(new[] { "A1", "A2", "B1" }, TestPdf.PageTexts(merged));
        }

        [Fact]
        public void EachTopLevelBookmarkGivesOnePageList()
        {
            string path = TestPdf.Create("P1", "P2", "P3", "P4");
            using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
            {
                // Bookmarks on pages 1 and 3 cut the four pages into 1-2 and 3-4. Each list runs
                // up to the page before the next bookmark, and the last one runs to the end.
                document.Outlines.Add("First part", document.Pages[0]);
                document.Outlines.Add("Second part", document.Pages[2]);
                document.Save(path);
            }
            var file = new PDFfile(path);

            file.AnalyseBookmarks();
            // AnalyseBookmarks runs first. GenerateSplitListfromBookmarks then fills
            // SplitCollection and names each part after its bookmark title plus ".pdf".
            file.GenerateSplitListfromBookmarks();

            Assert.Equal(new[] { "1-2", "3-4" }, file.SplitCollection.Select(s => s.Pagelist));
            Assert.Equal(new[] { "First part.pdf", "Second part.pdf" }, file.SplitCollection.Select(s => s.ResultingFilename));
        }

        [Fact]
        public void SplitByFilesizeGivesPartsUnderTheLimitHoldingAllPages()
        {
            string path = TestPdf.Create(Enumerable.Range(1, 6).Select(i => "Page" + i).ToArray());
            var file = new PDFfile(path);
            // The limit is three quarters of the whole file, so a 4000-byte file gives 3000. That
            // forces at least two parts, and each part must stay at or under the limit.
            int limit = (int)new FileInfo(path).Length * 3 / 4;

            var parts = file.SplitByFilesize(limit, TestPdf.NewPath());

            Assert.True(parts.Count > 1);
            Assert.All(parts, part => Assert.True(new FileInfo(part).Length <= limit));
            // All six pages appear exactly once across the parts, in their original order.
            Assert.Equal(Enumerable.Range(1, 6).Select(i => "Page" + i), parts.SelectMany(TestPdf.PageTexts));
        }

        [Fact]
        public void ConvertingGivesAPdfForImagesAndMailsEmptyForOtherFilesAndNullForMissingOnes()
        {
            string jpeg = TestPdf.NewPath(".jpg");
            using (var bitmap = new Bitmap(200, 100))
            {
                // A blank 200 by 100 JPEG has to become a one-page PDF.
                bitmap.Save(jpeg, ImageFormat.Jpeg);
            }
            string mail = TestPdf.NewPath(".eml");
            // A minimal RFC 822 mail with a plain-text body; the body text must appear in the
            // converted PDF.
            File.WriteAllText(mail, "From: a@example.com\r\nTo: b@example.com\r\nSubject: Hello\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nMeeting at noon\r\n");
            string text = TestPdf.NewPath(".txt");
            File.WriteAllText(text, "plain");

            Assert.Single(TestPdf.PageTexts(FileToPDF.ConvertFileToPDF(jpeg)));
            Assert.Contains("Meeting at noon", string.Join(" ", TestPdf.PageTexts(FileToPDF.ConvertFileToPDF(mail))));
            // An unsupported type gives an empty string, and a path with no file behind it, as
            // NewPath only makes up a name, gives null.
            Assert.Equal("", FileToPDF.ConvertFileToPDF(text));
            Assert.Null(FileToPDF.ConvertFileToPDF(TestPdf.NewPath()));
        }
    }
}
