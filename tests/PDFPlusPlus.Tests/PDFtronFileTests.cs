/*
 * Exercises PDFtronFile directly on generated PDFs. The tests cover merging with blank pages and
 * bookmarks, regex and plain search, redaction and annotation marking, saving after failed calls,
 * and splitting by page lists. Results are checked by reading the written files with PdfPig: page
 * texts, bookmark titles and pages, and the rectangles of the filled paths that redaction draws.
 */
using EasyPDF;
using PDFPlusPlus.Helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class PDFtronFileTests
    {
        [Fact]
        public void MergeGivesAllPagesInOrderWithBlankPagesForDoubleSidedTheFilesBookmarksAndAFileNameBookmarkEach()
        {
            string second = TestPdf.Create("B1", "B2");
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(second, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                // The second file gets its own bookmark, so an imported bookmark can be told apart
                // from the file-name bookmarks.
                document.Outlines.Add("Second page of B", document.Pages[1]);
                document.Save(second);
            }
            var files = new PDFfiles { new PDFfile(TestPdf.Create("A1")), new PDFfile(second) };
            string merged = TestPdf.NewPath();

            // doubleSided pads A's single page with a blank page so that B starts on odd page 3.
            // The "" in the expected texts is that blank page.
            PDFtronFile.MergePDFs(files, merged, doubleSided: true, importBookmarks: true, insertFilenamesAsNewBookmarks: true);

            Assert.Equal(new[] { "A1", "", "B1", "B2" }, TestPdf.PageTexts(merged));
            using (var document = UglyToad.PdfPig.PdfDocument.Open(merged))
            {
                Assert.True(document.TryGetBookmarks(out var bookmarks));
                var pages = bookmarks.Roots.Cast<UglyToad.PdfPig.Outline.DocumentBookmarkNode>().Select(b => (b.Title, b.PageNumber));
                // The roots come in this order: A's file-name bookmark on page 1, then B's
                // imported bookmark moved from B's page 2 to merged page 4, then B's file-name
                // bookmark on page 3.
                Assert.Equal(new[] { (files[0].OriginalFileName, 1), ("Second page of B", 4), (files[1].OriginalFileName, 3) }, pages);
            }
        }

        /// <summary>
        /// Runs one regex search for SearchRequest.cprRegex over the whole document into a fresh
        /// result list.
        /// </summary>
        private static SearchResults SearchCpr(PDFtronFile pdf)
        {
            var results = new SearchResults();
            pdf.Search(new SearchRequest { Needle = SearchRequest.cprRegex, RegExSearch = true }, results);
            return results;
        }

        [Fact]
        public void ACprPatternIsFoundOnItsPageOfAFileOpenedWithItsPasswordWithABoxAroundItAndABlankNeedleFindsNothing()
        {
            string path = TestPdf.Create("Nothing here", "Client 010190-1234 signed");
            // The user password encrypts the file, so PDFtronFile has to be opened with the same
            // password to find anything.
            TestPdf.Modify(path, document => document.SecuritySettings.UserPassword = "secret");
            using (var pdf = new PDFtronFile(path, "secret"))
            {
                SearchResult hit = Assert.Single(SearchCpr(pdf));
                Assert.Equal("010190-1234", hit.TermResult);
                Assert.Equal(2, hit.Page);
                // TestPdf draws the text at y 760 in 12-point type, so the hit box must lie
                // between 755 and 775. It must also start right of x 72 and span more than 20
                // points, in PDF user space where y grows upward.
                Assert.True(hit.BoundsRect.x1 > 72 && hit.BoundsRect.Width() > 20 && hit.BoundsRect.y1 >= 755 && hit.BoundsRect.y2 > hit.BoundsRect.y1 && hit.BoundsRect.y2 < 775);

                var none = new SearchResults();
                // A needle of only spaces must give no results at all.
                pdf.Search("   ", none);
                Assert.Empty(none);
            }
        }

        [Fact]
        public void ACprNumberOnATurnedPageWithAShiftedMediaBoxIsFoundAndItsRedactionCoversItAlone()
        {
            string path = TestPdf.Create("Cover", "CPR:010203-1234");
            TestPdf.Modify(path, document =>
            {
                // The media box starts at 50,50 and the page is turned 90 degrees, so both search
                // and redaction have to allow for the offset and the rotation.
                document.Pages[1].MediaBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(50, 50), new PdfSharp.Drawing.XPoint(645, 892));
                document.Pages[1].Rotate = 90;
            });
            string output = TestPdf.NewPath();
            using (var pdf = new PDFtronFile(path))
            {
                SearchResults results = SearchCpr(pdf);
                Assert.Equal("010203-1234", Assert.Single(results).TermResult);
                pdf.MarkForRedaction(results);
                pdf.Save(output);
            }

            using (var document = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                var page = document.GetPage(2);
                var box = page.Paths.Where(p => p.IsFilled).Select(p => p.GetBoundingRectangle().Value).Single();
                var letters = page.Letters.Take(15).Select(l => l.GlyphRectangle.Centroid)
                    .Select(c => box.Left < c.X && c.X < box.Right && box.Bottom < c.Y && c.Y < box.Top).ToList();
                // The first 15 letters are "CPR:" followed by the 11-character number. Only those
                // 11 letters lie inside the single filled box, so the label stays uncovered.
                Assert.Equal(Enumerable.Repeat(false, 4).Concat(Enumerable.Repeat(true, 11)), letters);
            }
        }

        [Fact]
        public void AFailedSaveOrSearchLeavesTheDocumentFreeForTheNextSave()
        {
            using (var pdf = new PDFtronFile(TestPdf.Create("Signed")))
            {
                // Saving into a folder that does not exist throws an IOException. The unbalanced
                // "(" pattern is handled inside Search, since the call does not throw.
                Assert.ThrowsAny<IOException>(() => pdf.Save(Path.Combine(TestPdf.NewPath(""), "missing.pdf")));
                pdf.Search(new SearchRequest { Needle = "(", RegExSearch = true }, new SearchResults());

                string output = TestPdf.NewPath();
                // The save runs on a background thread with a 10-second join. If the failed calls
                // left the document held, the test fails instead of hanging.
                var saver = new System.Threading.Thread(() => pdf.Save(output)) { IsBackground = true };
                saver.Start();
                Assert.True(saver.Join(10000));
                Assert.Equal(new[] { "Signed" }, TestPdf.PageTexts(output));
            }
        }

        [Fact]
        public void MarkingsSavedInTheFileAreReadBackAsTheSameResults()
        {
            string path = TestPdf.Create("Client 010190-1234 signed");
            SearchResults marked;
            using (var pdf = new PDFtronFile(path))
            {
                marked = SearchCpr(pdf);
                // The hits are stored as annotations and written back to the same file by the
                // parameterless Save.
                pdf.MarkWithAnnotations(marked);
                pdf.Save();
            }

            var read = new SearchResults();
            using (var pdf = new PDFtronFile(path))
            {
                // A newly opened instance converts the saved annotations back into search results,
                // so only what reached the file is read.
                pdf.ConvertAnnotations2SearchResults(read);
            }

            SearchResult result = Assert.Single(read);
            Assert.Equal(marked[0].TermResult, result.TermResult);
            // Bounds are compared approximately, because rectangles stored in annotations need not
            // match the original values exactly.
            Assert.True(marked[0].BoundsRect.IsApproxEqual(result.BoundsRect));
        }

        [Fact]
        public void RedactionDrawsFilledBoxesWhereTheTermTheCprNumberAndTheMailAddressWere()
        {
            string output = TestPdf.NewPath();
            var results = new SearchResults();
            using (var pdf = new PDFtronFile(TestPdf.Create("Hansen 010190-1234 hansen@example.dk post@firma.info")))
            {
                // Three requests run in one call. "hansen" in the mail address is not a hit for
                // the case-sensitive term, so there are four results, not five.
                pdf.Search(new List<SearchRequest>
                {
                    new SearchRequest { Needle = "Hansen", WholeWord = true, CaseSensitive = true },
                    new SearchRequest { Needle = SearchRequest.cprRegex, RegExSearch = true },
                    new SearchRequest { Needle = SearchRequest.emailRegex, RegExSearch = true }
                }, results);
                pdf.MarkForRedaction(results);
                pdf.Save(output);
            }

            Assert.Equal(new[] { "010190-1234", "Hansen", "hansen@example.dk", "post@firma.info" }, results.Select(r => r.TermResult).OrderBy(t => t));
            using (var document = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                var boxes = document.GetPage(1).Paths.Where(p => p.IsFilled).Select(p => p.GetBoundingRectangle().Value).ToList();
                // Every hit needs a filled box whose left and top edges lie within one point of
                // the hit's x1 and y2.
                Assert.All(results, hit => Assert.Contains(boxes, b => System.Math.Abs(b.Left - hit.BoundsRect.x1) < 1 && System.Math.Abs(b.Top - hit.BoundsRect.y2) < 1));
            }
        }

        [Fact]
        public void SplitWritesOneFileForEachPageList()
        {
            // A page list can use commas as well as ranges: "1,3" makes one file holding pages 1
            // and 3.
            var file = new PDFfile(TestPdf.Create("P1", "P2", "P3"))
            {
                SplitCollection = new ObservableCollection<SplitData> { new SplitData { Pagelist = "1,3" }, new SplitData { Pagelist = "2" } }
            };
            string folder = Directory.CreateDirectory(TestPdf.NewPath("")).FullName;

            // The written paths come back in the order of SplitCollection.
            List<string> written = PDFtronFile.SplitPDF(file, folder, overrideExisting: true);

            Assert.Equal(2, written.Count);
            Assert.Equal(new[] { "P1", "P3" }, TestPdf.PageTexts(written[0]));
            Assert.Equal(new[] { "P2" }, TestPdf.PageTexts(written[1]));
        }
    }
}
