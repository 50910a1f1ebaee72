/*
 * Covers two areas: the search panel view model working on a PDFTron PDFDoc, and BinderDocument.
 * The binder tests cover saving and reopening with a contents page and outline, and moving,
 * pasting, indenting, outdenting, undoing and redoing rows in its TOC tree. SmallBinder builds the
 * shared fixture: a heading with an empty child list followed by two annex rows, each backed by a
 * generated PDF.
 */
using EasyPDF;
using pdftron.PDF;
using PDFPlusPlus.Controls.ViewModels;
using PDFPlusPlus.Helpers;
using System.IO;
using System.Linq;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class ViewerAndBinderTests
    {
        [Fact]
        public void TheSearchPanelPutsATermFoundInTheDocumentIntoTheSharedResults()
        {
            var results = new SearchResults();
            var panel = new SearchAndRedactControlViewModel { SearchTerm = "contract", WholeWord = true };
            using (var doc = new PDFDoc(TestPdf.Create("Nothing", "The contract is signed")))
            {
                // Connect hands the panel the document and the shared result list that the search
                // fills.
                panel.Connect(doc, results);

                // PerformSearch returns a task. Wait blocks until the results are complete, before
                // the document is disposed.
                panel.PerformSearch().Wait();
            }

            Assert.Equal(2, Assert.Single(results).Page);
            Assert.Equal("contract", results[0].TermResult);
        }

        private static (BinderDocument binder, EasyBookmark heading, EasyBookmark letter, EasyBookmark reply) SmallBinder()
        {
            var binder = new BinderDocument();
            // The heading starts with an empty Children list so rows can be indented under it.
            var heading = new EasyBookmark { BookmarkType = EasyBookmarkType.Heading, Title = "Correspondence", Children = new EasyBookmarks() };
            var letter = new EasyBookmark { Annex = "1", Title = "Letter" };
            var reply = new EasyBookmark { Annex = "2", Title = "Reply" };
            // PopulateWithDataFromPdfFile ties each row to its generated file: one page for Letter
            // and two for Reply.
            letter.PopulateWithDataFromPdfFile(new PDFfile(TestPdf.Create("Letter page")));
            reply.PopulateWithDataFromPdfFile(new PDFfile(TestPdf.Create("Reply 1", "Reply 2")));
            binder.TOC.Add(heading);
            binder.TOC.Add(letter);
            binder.TOC.Add(reply);
            return (binder, heading, letter, reply);
        }

        [Fact]
        public void ASavedBinderHasItsContentsPageAndOutlineAndOpensWithItsTreeAndTheRowsFiles()
        {
            var (binder, heading, letter, _) = SmallBinder();
            // Indent moves Letter under the heading that precedes it.
            binder.Indent(letter);
            binder.TOC.Insert(0, new EasyBookmark { Title = "Contents", BookmarkType = EasyBookmarkType.TableOfContent });
            string path = TestPdf.NewPath();

            binder.Save(path);
            BinderDocument opened = BinderDocument.Open(path);

            Assert.True(new PDFfile(path).IsLegalBinder);
            // The contents page lists "1 Letter" on binder page 2 and "2 Reply" on page 3. The
            // annex files' pages follow in order.
            Assert.Equal(new[] { "Contents 1 Letter 2 2 Reply 3", "Letter page", "Reply 1", "Reply 2" }, TestPdf.PageTexts(path));
            using (var document = UglyToad.PdfPig.PdfDocument.Open(path))
            {
                Assert.True(document.TryGetBookmarks(out var outline));
                var roots = outline.Roots.Cast<UglyToad.PdfPig.Outline.DocumentBookmarkNode>().ToList();
                // Outline titles join the annex and the title with a space. The heading points to
                // its first child's page 2, and Letter is nested under it.
                Assert.Equal(new[] { ("Contents", 1), ("Correspondence", 2), ("2 Reply", 3) }, roots.Select(b => (b.Title, b.PageNumber)));
                var nested = (UglyToad.PdfPig.Outline.DocumentBookmarkNode)Assert.Single(roots[1].Children);
                Assert.Equal(("1 Letter", 2), (nested.Title, nested.PageNumber));
            }
            Assert.Equal(new[] { "Contents", "Correspondence", "Reply" }, opened.TOC.Select(b => b.Title));
            // The contents row has no file once reopened, while Reply's file still holds its two
            // pages.
            Assert.Null(opened.TOC[0].File);
            EasyBookmark child = Assert.Single(opened.TOC[1].Children);
            Assert.Equal(("1", "Letter"), (child.Annex, child.Title));
            Assert.Equal(new[] { "Reply 1", "Reply 2" }, TestPdf.PageTexts(opened.TOC[2].File.OriginalFullPathName));
            // Open returns null for a PDF that is not a binder.
            Assert.Null(BinderDocument.Open(TestPdf.Create("not a binder")));
        }

        [Fact]
        public void APastedRowGoesAfterTheSelectedRowInItsListOrAtTheEndWhenThatRowWasCut()
        {
            var (binder, heading, letter, reply) = SmallBinder();
            binder.Indent(letter);
            var note = new EasyBookmark { Title = "Note" };
            // Removing Reply from TOC makes it count as a cut row.
            binder.TOC.Remove(reply);

            // Note is pasted into Letter's own list, the heading's children, directly after
            // Letter.
            binder.Insert(note, letter);
            // The clone is pasted relative to Reply, which is no longer in any list, so it is
            // appended at the end of TOC.
            binder.Insert(reply.Clone(), reply);

            Assert.Equal(new[] { letter, note }, heading.Children);
            Assert.Equal(new[] { "Correspondence", "Reply" }, binder.TOC.Select(b => b.Title));
        }

        [Fact]
        public void RowsMoveUpIndentAndOutdentWithinTheirLists()
        {
            var (binder, heading, letter, reply) = SmallBinder();

            // The heading is already first, so MoveUp returns false.
            Assert.False(binder.MoveUp(heading));
            Assert.True(binder.MoveUp(reply));
            Assert.Equal(new[] { heading, reply, letter }, binder.TOC);

            // Reply now follows the heading, so Indent moves it into the heading's children. A
            // second Indent fails because nothing precedes Reply in that list.
            Assert.True(binder.Indent(reply));
            Assert.Equal(new[] { reply }, heading.Children);
            Assert.False(binder.Indent(reply));

            // Outdent puts Reply back right after its parent. A second Outdent fails because Reply
            // is already at the top level.
            Assert.True(binder.Outdent(reply));
            Assert.Equal(new[] { heading, reply, letter }, binder.TOC);
            Assert.False(binder.Outdent(reply));
        }

        [Fact]
        public void AMoveIsUndoneAndRedoneAsOneStep()
        {
            var (binder, heading, letter, reply) = SmallBinder();
            binder.Indent(letter);

            // Indent is recorded as a single step. Undo restores both the TOC order and the empty
            // child list, and Redo reapplies both together.
            binder.UndoRedo.Undo();
            Assert.Equal(new[] { heading, letter, reply }, binder.TOC);
            Assert.Empty(heading.Children);

            binder.UndoRedo.Redo();
            Assert.Equal(new[] { heading, reply }, binder.TOC);
            Assert.Equal(new[] { letter }, heading.Children);
        }
    }
}
