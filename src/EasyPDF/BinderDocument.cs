using Newtonsoft.Json;
using pdftron.PDF;
using pdftron.SDF;
using PDFPlusPlus.Helpers;
using System;
using System.IO;
using System.Linq;

namespace EasyPDF
{
    /// <summary>
    /// A legal binder: its rows and settings. It is saved as one PDF of the rows' files, in row
    /// order, which carries the rows as JSON in its information dictionary, so the binder can be
    /// opened again and its PDF is recognised as a binder.
    /// </summary>
    public class BinderDocument
    {
        public const string DataKey = "PDFPlusPlusBinder";

        public EasyBookmarks TOC { get; } = new EasyBookmarks();
        public bool HideAnnexColumn { get; set; }
        public string OurReference { get; set; }

        [JsonIgnore]
        public bool IsModified { get; set; }

        [JsonIgnore]
        internal UndeRedoLegalBinder UndoRedo { get; } = new UndeRedoLegalBinder();

        /// <summary>
        /// Records a row added (origin null), removed (target null) or moved, so it can be undone.
        /// </summary>
        public void RecordMove(UndoActionType type, EasyBookmark bookmark, EasyBookmarks origin, int originIndex, EasyBookmarks target = null, int targetIndex = -1)
        {
            System.Action remove(EasyBookmarks list) => () => list?.Remove(bookmark);
            System.Action insert(EasyBookmarks list, int index) => () => list?.Insert(Math.Max(0, Math.Min(index, list.Count)), bookmark);
            System.Action undo, redo;
            switch (type)
            {
                case UndoActionType.AddItem:
                    undo = remove(target);
                    redo = insert(target, targetIndex);
                    break;
                case UndoActionType.RemoveItem:
                    undo = insert(origin, originIndex);
                    redo = remove(origin);
                    break;
                default:
                    undo = () => { remove(target)(); insert(origin, originIndex)(); };
                    redo = () => { remove(origin)(); insert(target, targetIndex)(); };
                    break;
            }
            UndoRedo.Push(new UndoRedoItem { UndoAction = undo, RedoAction = redo });
            IsModified = true;
        }

        /// <summary>
        /// Moves the row to the index of the target list as one undoable step.
        /// </summary>
        private bool Move(EasyBookmark bookmark, EasyBookmarks target, int targetIndex)
        {
            EasyBookmarks origin = TOC.ListOf(bookmark);
            if (origin == null || target == null)
            {
                return false;
            }
            int originIndex = origin.IndexOf(bookmark);
            bool wasInProcess = UndoRedo.UndoRedoInProces;
            UndoRedo.UndoRedoInProces = true;
            origin.Remove(bookmark);
            target.Insert(Math.Min(targetIndex, target.Count), bookmark);
            UndoRedo.UndoRedoInProces = wasInProcess;
            RecordMove(UndoActionType.MoveItem, bookmark, origin, originIndex, target, targetIndex);
            return true;
        }

        public bool MoveUp(EasyBookmark bookmark)
        {
            EasyBookmarks list = TOC.ListOf(bookmark);
            return list != null && list.IndexOf(bookmark) > 0 && Move(bookmark, list, list.IndexOf(bookmark) - 1);
        }

        public bool MoveDown(EasyBookmark bookmark)
        {
            EasyBookmarks list = TOC.ListOf(bookmark);
            return list != null && list.IndexOf(bookmark) < list.Count - 1 && Move(bookmark, list, list.IndexOf(bookmark) + 1);
        }

        /// <summary>
        /// Makes the row the last child of the row above it; not under a front page or table of contents.
        /// </summary>
        public bool Indent(EasyBookmark bookmark)
        {
            EasyBookmarks list = TOC.ListOf(bookmark);
            int index = list?.IndexOf(bookmark) ?? -1;
            if (index < 1)
            {
                return false;
            }
            EasyBookmark above = list[index - 1];
            if (above.BookmarkType == EasyBookmarkType.Frontpage || above.BookmarkType == EasyBookmarkType.TableOfContent)
            {
                return false;
            }
            above.Children = above.Children ?? new EasyBookmarks();
            return Move(bookmark, above.Children, above.Children.Count);
        }

        /// <summary>
        /// Puts the row after the row it is under.
        /// </summary>
        public bool Outdent(EasyBookmark bookmark)
        {
            EasyBookmarks list = TOC.ListOf(bookmark);
            EasyBookmark owner = list == null ? null : TOC.OwnerOf(list);
            if (owner == null)
            {
                return false;
            }
            EasyBookmarks parentList = TOC.ListOf(owner);
            return Move(bookmark, parentList, parentList.IndexOf(owner) + 1);
        }

        /// <summary>
        /// Puts the row after the given row where that row is in the binder, else at the end.
        /// </summary>
        public void Insert(EasyBookmark row, EasyBookmark after)
        {
            EasyBookmarks list = TOC.ListOf(after) ?? TOC;
            int index = list.IndexOf(after);
            list.Insert(index < 0 ? list.Count : index + 1, row);
            IsModified = true;
        }

        /// <summary>
        /// The documents listed on each page of the table of contents.
        /// </summary>
        private const int ContentsLines = 50;

        public void Save(string path)
        {
            PDFNetLoader.Instance().PDFNetInitialise();
            var documents = TOC.All().Where(r => r.BookmarkType == EasyBookmarkType.Document && r.File?.Pdf != null).ToList();
            int next = 1;
            foreach (EasyBookmark row in TOC.All())
            {
                int pages = row.BookmarkType == EasyBookmarkType.TableOfContent ? Math.Max(1, (documents.Count + ContentsLines - 1) / ContentsLines)
                    : row.File?.Pdf == null ? 0 : row.File.PageCount;
                row.FirstPage = pages > 0 ? next : 0;
                row.LastPage = pages > 0 ? next + pages - 1 : 0;
                next += pages;
            }
            using (var doc = new PDFDoc())
            {
                foreach (EasyBookmark row in TOC.All().Where(r => r.FirstPage > 0))
                {
                    if (row.BookmarkType == EasyBookmarkType.TableOfContent)
                    {
                        AddContents(doc, row.Title, documents);
                    }
                    else
                    {
                        for (int page = 1; page <= row.File.PageCount; page++)
                        {
                            doc.PagePushBack(row.File.Pdf.Doc.GetPage(page));
                        }
                    }
                }
                AddBookmarks(doc, TOC, null);
                if (doc.GetPageCount() == 0)
                {
                    doc.PagePushBack(doc.PageCreate(new Rect(0, 0, 595, 842)));
                }
                doc.GetDocInfo().SetCustomData(DataKey, JsonConvert.SerializeObject(this));
                doc.Save(path, SDFDoc.SaveOptions.e_remove_unused);
            }
            IsModified = false;
        }

        /// <summary>
        /// A4 pages under the title listing the documents: annex, date, title and first page.
        /// </summary>
        private static void AddContents(PDFDoc doc, string title, System.Collections.Generic.List<EasyBookmark> documents)
        {
            int first = 0;
            do
            {
                doc.PagePushBack(doc.PageCreate(new Rect(0, 0, 595, 842)));
                var lines = documents.Skip(first).Take(ContentsLines).ToList();
                int page = doc.GetPageCount();
                StampColumn(doc, page, title ?? "", 14, Stamper.HorizontalAlignment.e_horizontal_left, 57, 57);
                StampColumn(doc, page, string.Join("\n", lines.Select(r => r.Annex ?? "")), 10, Stamper.HorizontalAlignment.e_horizontal_left, 57, 90);
                StampColumn(doc, page, string.Join("\n", lines.Select(r => r.Date?.ToShortDateString() ?? "")), 10, Stamper.HorizontalAlignment.e_horizontal_left, 110, 90);
                StampColumn(doc, page, string.Join("\n", lines.Select(r => r.Title ?? "")), 10, Stamper.HorizontalAlignment.e_horizontal_left, 185, 90);
                StampColumn(doc, page, string.Join("\n", lines.Select(r => r.FirstPage)), 10, Stamper.HorizontalAlignment.e_horizontal_right, 57, 90);
                first += ContentsLines;
            }
            while (first < documents.Count);
        }

        private static void StampColumn(PDFDoc doc, int page, string text, double fontSize, Stamper.HorizontalAlignment alignment, double x, double y)
        {
            var stamper = new Stamper(Stamper.SizeType.e_font_size, fontSize, 0);
            stamper.SetAlignment(alignment, Stamper.VerticalAlignment.e_vertical_top);
            stamper.SetPosition(x, y);
            stamper.StampText(doc, text, new PageSet(page));
        }

        /// <summary>
        /// An outline entry for each row with pages, or with rows under it that have pages, under
        /// the entry of the row it is under; it goes to the first of those pages.
        /// </summary>
        private static void AddBookmarks(PDFDoc doc, EasyBookmarks rows, Bookmark parent)
        {
            foreach (EasyBookmark row in rows)
            {
                EasyBookmark first = new[] { row }.Concat(row.Children?.All() ?? Enumerable.Empty<EasyBookmark>()).FirstOrDefault(r => r.FirstPage > 0);
                if (first == null)
                {
                    continue;
                }
                Bookmark bookmark = Bookmark.Create(doc, ((row.Annex ?? "") + " " + (row.Title ?? "")).Trim());
                bookmark.SetAction(pdftron.PDF.Action.CreateGoto(Destination.CreateFit(doc.GetPage(first.FirstPage))));
                if (parent == null)
                {
                    doc.AddRootBookmark(bookmark);
                }
                else
                {
                    parent.AddChild(bookmark);
                }
                if (row.Children != null)
                {
                    AddBookmarks(doc, row.Children, bookmark);
                }
            }
        }

        /// <summary>
        /// The binder saved in the PDF, each row's pages as its file again; null when the PDF is not a binder.
        /// </summary>
        public static BinderDocument Open(string path)
        {
            PDFNetLoader.Instance().PDFNetInitialise();
            using (var doc = new PDFDoc(path))
            {
                string json = doc.GetDocInfo().GetCustomData(DataKey);
                if (json.Length == 0)
                {
                    return null;
                }
                var binder = JsonConvert.DeserializeObject<BinderDocument>(json);
                foreach (EasyBookmark row in binder.TOC.All().Where(r => r.FirstPage > 0 && r.BookmarkType != EasyBookmarkType.TableOfContent))
                {
                    string file = Path.Combine(Configuration.appTempFolder, Path.GetRandomFileName(), row.Filename ?? "document.pdf");
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (var part = new PDFDoc())
                    {
                        for (int page = row.FirstPage; page <= row.LastPage; page++)
                        {
                            part.PagePushBack(doc.GetPage(page));
                        }
                        part.Save(file, SDFDoc.SaveOptions.e_remove_unused);
                    }
                    row.File = new PDFfile(file);
                }
                return binder;
            }
        }
    }
}
