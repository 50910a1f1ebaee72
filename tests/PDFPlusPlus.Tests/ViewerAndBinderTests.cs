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
                panel.Connect(doc, results);

                panel.PerformSearch().Wait();
            }

            Assert.Equal(2, Assert.Single(results).Page);
            Assert.Equal("contract", results[0].TermResult);
        }

        private static (BinderDocument binder, EasyBookmark heading, EasyBookmark letter, EasyBookmark reply) SmallBinder()
        {
            var binder = new BinderDocument();
            var heading = new EasyBookmark { BookmarkType = EasyBookmarkType.Heading, Title = "Correspondence", Children = new EasyBookmarks() };
            var letter = new EasyBookmark { Annex = "1", Title = "Letter" };
            var reply = new EasyBookmark { Annex = "2", Title = "Reply" };
            letter.PopulateWithDataFromPdfFile(new PDFfile(TestPdf.Create("Letter page")));
            reply.PopulateWithDataFromPdfFile(new PDFfile(TestPdf.Create("Reply 1", "Reply 2")));
            binder.TOC.Add(heading);
            binder.TOC.Add(letter);
            binder.TOC.Add(reply);
            return (binder, heading, letter, reply);
        }

        [Fact]
        public void ASavedBinderOpensWithItsTreeAndTheRowsFiles()
        {
            var (binder, heading, letter, _) = SmallBinder();
            binder.Indent(letter);
            string path = TestPdf.NewPath();

            binder.Save(path);
            BinderDocument opened = BinderDocument.Open(path);

            Assert.True(new PDFfile(path).IsLegalBinder);
            Assert.Equal(new[] { "Correspondence", "Reply" }, opened.TOC.Select(b => b.Title));
            EasyBookmark child = Assert.Single(opened.TOC[0].Children);
            Assert.Equal(("1", "Letter"), (child.Annex, child.Title));
            Assert.Equal(new[] { "Reply 1", "Reply 2" }, TestPdf.PageTexts(opened.TOC[1].File.OriginalFullPathName));
            Assert.Null(BinderDocument.Open(TestPdf.Create("not a binder")));
        }

        [Fact]
        public void RowsMoveUpIndentAndOutdentWithinTheirLists()
        {
            var (binder, heading, letter, reply) = SmallBinder();

            Assert.False(binder.MoveUp(heading));
            Assert.True(binder.MoveUp(reply));
            Assert.Equal(new[] { heading, reply, letter }, binder.TOC);

            Assert.True(binder.Indent(reply));
            Assert.Equal(new[] { reply }, heading.Children);
            Assert.False(binder.Indent(reply));

            Assert.True(binder.Outdent(reply));
            Assert.Equal(new[] { heading, reply, letter }, binder.TOC);
            Assert.False(binder.Outdent(reply));
        }

        [Fact]
        public void AMoveIsUndoneAndRedoneAsOneStep()
        {
            var (binder, heading, letter, reply) = SmallBinder();
            binder.Indent(letter);

            binder.UndoRedo.Undo();
            Assert.Equal(new[] { heading, letter, reply }, binder.TOC);
            Assert.Empty(heading.Children);

            binder.UndoRedo.Redo();
            Assert.Equal(new[] { heading, reply }, binder.TOC);
            Assert.Equal(new[] { letter }, heading.Children);
        }
    }
}
