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

            string output = new EasyPDFMethods().ProcessPDF(ref file);

            var pages = TestPdf.PageTexts(output);
            Assert.Contains("Bilag 3", pages[0]);
            Assert.Contains("Sag 42", pages[0]);
            Assert.DoesNotContain("Bilag", pages[1]);
            Assert.Equal(new[] { "Body 5", "End 6" }, pages.Skip(1));
            Assert.False(file.IsModified);
        }

        [Fact]
        public void AFileDisposedAfterARunIsStampedAgainKeepsItsNameOnReloadAndSplitsItsOwnList()
        {
            var file = new PDFfile(TestPdf.Create("P1", "P2", "P3")) { OriginalFileName = "Contract.pdf", MustApplyStamp = true, AnnexLine = "Bilag", AnnexNumber = "1" };
            new EasyPDFMethods().ProcessPDF(ref file);
            file.Dispose();

            string output = new EasyPDFMethods().ProcessPDF(ref file);
            file.Reload();
            file.SplitCollection.Add(new SplitData { Pagelist = "2-3", ResultingFilename = "part.pdf" });
            var parts = PDFtronFile.SplitPDF(file, Path.GetDirectoryName(TestPdf.NewPath()), true);

            Assert.Contains("Bilag 1", TestPdf.PageTexts(output)[0]);
            Assert.Equal(3, file.PageCount);
            Assert.Equal("Contract.pdf", file.OriginalFileName);
            Assert.Equal(new[] { "P2", "P3" }, TestPdf.PageTexts(parts.Single()));
        }

        [Fact]
        public void TheBulkRunWritesEachProcessedFileToItsSaveAsName()
        {
            string folder = Path.Combine(Path.GetDirectoryName(TestPdf.NewPath()), Path.GetRandomFileName(), "Processed");
            Directory.CreateDirectory(folder);
            var file = new PDFfile(TestPdf.Create("Body")) { MustApplyStamp = true, AnnexLine = "Bilag", AnnexNumber = "4" };
            file.SaveAsFilename = Path.Combine(folder, file.OriginalFileName);

            Assert.Equal(file.SaveAsFilename, new EasyPDFMethods().ProcessPDF(file));
            Assert.Contains("Bilag 4", TestPdf.PageTexts(file.SaveAsFilename)[0]);
        }

        [Fact]
        public void RotatePagesTurnsOnlyTheListedPagesAndRefusesAnInvalidList()
        {
            string path = TestPdf.Create("P1", "P2", "P3");
            var file = new PDFfile(path);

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
            PDFfiles.delegateMergeFunction = PDFtronFile.MergePDFs;
            var files = new PDFfiles { new PDFfile(TestPdf.Create("A1", "A2")), new PDFfile(TestPdf.Create("B1")) };

            string merged = files.Merge(null, false, true, false, false);

            Assert.Equal(new[] { "A1", "A2", "B1" }, TestPdf.PageTexts(merged));
        }

        [Fact]
        public void EachTopLevelBookmarkGivesOnePageList()
        {
            string path = TestPdf.Create("P1", "P2", "P3", "P4");
            using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
            {
                document.Outlines.Add("First part", document.Pages[0]);
                document.Outlines.Add("Second part", document.Pages[2]);
                document.Save(path);
            }
            var file = new PDFfile(path);

            file.AnalyseBookmarks();
            file.GenerateSplitListfromBookmarks();

            Assert.Equal(new[] { "1-2", "3-4" }, file.SplitCollection.Select(s => s.Pagelist));
            Assert.Equal(new[] { "First part.pdf", "Second part.pdf" }, file.SplitCollection.Select(s => s.ResultingFilename));
        }

        [Fact]
        public void SplitByFilesizeGivesPartsUnderTheLimitHoldingAllPages()
        {
            string path = TestPdf.Create(Enumerable.Range(1, 6).Select(i => "Page" + i).ToArray());
            var file = new PDFfile(path);
            int limit = (int)new FileInfo(path).Length * 3 / 4;

            var parts = file.SplitByFilesize(limit, TestPdf.NewPath());

            Assert.True(parts.Count > 1);
            Assert.All(parts, part => Assert.True(new FileInfo(part).Length <= limit));
            Assert.Equal(Enumerable.Range(1, 6).Select(i => "Page" + i), parts.SelectMany(TestPdf.PageTexts));
        }

        [Fact]
        public void ConvertingGivesAPdfForImagesAndMailsEmptyForOtherFilesAndNullForMissingOnes()
        {
            string jpeg = TestPdf.NewPath(".jpg");
            using (var bitmap = new Bitmap(200, 100))
            {
                bitmap.Save(jpeg, ImageFormat.Jpeg);
            }
            string mail = TestPdf.NewPath(".eml");
            File.WriteAllText(mail, "From: a@example.com\r\nTo: b@example.com\r\nSubject: Hello\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nMeeting at noon\r\n");
            string text = TestPdf.NewPath(".txt");
            File.WriteAllText(text, "plain");

            Assert.Single(TestPdf.PageTexts(FileToPDF.ConvertFileToPDF(jpeg)));
            Assert.Contains("Meeting at noon", string.Join(" ", TestPdf.PageTexts(FileToPDF.ConvertFileToPDF(mail))));
            Assert.Equal("", FileToPDF.ConvertFileToPDF(text));
            Assert.Null(FileToPDF.ConvertFileToPDF(TestPdf.NewPath()));
        }
    }
}
