// Stand-in for PDFTron's document model (pdftron.PDF): documents, pages, rectangles, colours and
// bookmarks, held in a PDFsharp document.
using pdftron.SDF;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;

namespace pdftron.PDF
{
    public class PDFDoc : IDisposable
    {
        private readonly string path;
        private readonly object sync = new object();
        private UndoManager undoManager;
        private byte[] bytesCache;
        private byte[] uprightCache;
        private PdfDocument importCopy;
        private bool modified;

        internal PdfDocument Document { get; private set; }

        public PDFDoc()
        {
            Document = new PdfDocument();
        }

        /// <summary>
        /// Opens the file; an encrypted one stays closed until InitSecurityHandler gets its password.
        /// </summary>
        public PDFDoc(string path)
        {
            this.path = path;
            try
            {
                Document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException ex) when (ex.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Document = null;
            }
        }

        /// <summary>
        /// True when the document is open, after the password when it needs one.
        /// </summary>
        public bool InitSecurityHandler(string password = "")
        {
            if (Document == null && !string.IsNullOrEmpty(password))
            {
                try
                {
                    Document = PdfReader.Open(path, password, PdfDocumentOpenMode.Modify);
                }
                catch (PdfReaderException)
                {
                    return false;
                }
            }
            return Document != null;
        }

        public int GetPageCount() => Document.PageCount;

        public bool IsModified() => modified;

        /// <summary>
        /// Every change goes through here, so the copies read for text and imports are made anew.
        /// </summary>
        internal void Changed()
        {
            modified = true;
            bytesCache = null;
            uprightCache = null;
            importCopy = null;
        }

        public Page GetPage(int pageNumber)
        {
            return pageNumber >= 1 && pageNumber <= Document.PageCount ? new Page(this, pageNumber) : null;
        }

        public PageIterator GetPageIterator() => new PageIterator(this);

        public UndoManager GetUndoManager() => undoManager ?? (undoManager = new UndoManager(this));

        public void Lock() => Monitor.Enter(sync);

        public void Unlock() => Monitor.Exit(sync);

        public void LockRead() => Monitor.Enter(sync);

        public void UnlockRead() => Monitor.Exit(sync);

        /// <summary>
        /// The document as it is now, as PDF bytes.
        /// </summary>
        internal byte[] ToBytes()
        {
            lock (sync)
            {
                if (bytesCache == null)
                {
                    using (var stream = new MemoryStream())
                    {
                        Document.Save(stream, false);
                        bytesCache = stream.ToArray();
                    }
                    Document = PdfReader.Open(new MemoryStream(bytesCache), PdfDocumentOpenMode.Modify);
                }
                return bytesCache;
            }
        }

        /// <summary>
        /// The document as PDF bytes with its pages unturned, so that text is read as written on the
        /// page, in the page's own coordinates; the document itself where no page is turned.
        /// </summary>
        internal byte[] UprightBytes()
        {
            lock (sync)
            {
                if (Document.Pages.Cast<PdfPage>().All(page => page.Rotate % 360 == 0))
                {
                    return ToBytes();
                }
                if (uprightCache == null)
                {
                    PdfDocument upright = PdfReader.Open(new MemoryStream(ToBytes()), PdfDocumentOpenMode.Modify);
                    foreach (PdfPage page in upright.Pages)
                    {
                        page.Elements.Remove("/Rotate");
                    }
                    using (var stream = new MemoryStream())
                    {
                        upright.Save(stream, false);
                        uprightCache = stream.ToArray();
                    }
                }
                return uprightCache;
            }
        }

        internal void Reload(byte[] bytes, bool wasModified)
        {
            lock (sync)
            {
                Document = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
                Changed();
                modified = wasModified;
            }
        }

        /// <summary>
        /// A read-only copy from which PDFsharp can import pages into another document.
        /// </summary>
        internal PdfDocument ImportCopy()
        {
            lock (sync)
            {
                return importCopy ?? (importCopy = PdfReader.Open(new MemoryStream(ToBytes()), PdfDocumentOpenMode.Import));
            }
        }

        public void Save(string outputPath, SDFDoc.SaveOptions flags)
        {
            File.WriteAllBytes(outputPath, ToBytes());
            if (outputPath == path)
            {
                modified = false;
            }
        }

        /// <summary>
        /// Saves to the file the document was opened from.
        /// </summary>
        public void Save(SDFDoc.SaveOptions flags)
        {
            Save(path, flags);
        }

        public void Save(Stream stream, SDFDoc.SaveOptions flags)
        {
            byte[] bytes = ToBytes();
            stream.Write(bytes, 0, bytes.Length);
        }

        public Page PageCreate(Rect box)
        {
            var page = new PdfPage(Document) { Width = PdfSharp.Drawing.XUnit.FromPoint(box.Width()), Height = PdfSharp.Drawing.XUnit.FromPoint(box.Height()) };
            return new Page(this, page);
        }

        /// <summary>
        /// Adds a page made by PageCreate, or one of another document, at the end.
        /// </summary>
        public void PagePushBack(Page page)
        {
            if (page.Owner == this)
            {
                Document.AddPage(page.PdfPage);
            }
            else
            {
                Document.AddPage(page.Owner.ImportCopy().Pages[page.GetIndex() - 1]);
            }
            Changed();
        }

        /// <summary>
        /// The pages of another document, ready for PagePushBack; they stay where they are until then.
        /// </summary>
        public ArrayList ImportPages(ArrayList pages, bool import_bookmarks = false)
        {
            return new ArrayList(pages);
        }

        public enum InsertFlag
        {
            e_none,
            e_insert_bookmark
        }

        public void InsertPages(int insertBeforePage, PDFDoc sourceDoc, int startPage, int endPage, InsertFlag flag)
        {
            PdfDocument source = sourceDoc.ImportCopy();
            var inserted = new System.Collections.Generic.Dictionary<PdfPage, PdfPage>();
            for (int i = startPage; i <= endPage; i++)
            {
                inserted[source.Pages[i - 1]] = Document.InsertPage(insertBeforePage - 1 + i - startPage, source.Pages[i - 1]);
            }
            if (flag == InsertFlag.e_insert_bookmark)
            {
                CopyOutlines(source.Outlines, Document.Outlines, inserted);
            }
            Changed();
        }

        private static void CopyOutlines(PdfOutlineCollection from, PdfOutlineCollection to, System.Collections.Generic.Dictionary<PdfPage, PdfPage> pages)
        {
            foreach (PdfOutline outline in from)
            {
                PdfPage target = outline.DestinationPage != null && pages.TryGetValue(outline.DestinationPage, out PdfPage page) ? page : null;
                if (target != null)
                {
                    CopyOutlines(outline.Outlines, to.Add(outline.Title, target).Outlines, pages);
                }
            }
        }

        /// <summary>
        /// Draws each page's annotations into its content and removes them.
        /// </summary>
        public void FlattenAnnotations()
        {
            foreach (Page page in Enumerable.Range(1, GetPageCount()).Select(GetPage))
            {
                for (int i = page.GetNumAnnots() - 1; i >= 0; i--)
                {
                    Annot annot = page.GetAnnot(i);
                    annot.DrawInto(page);
                    page.AnnotRemove(annot);
                }
            }
        }

        public void AddRootBookmark(Bookmark bookmark)
        {
            bookmark.Added(this, Document.Outlines);
        }

        public Bookmark GetFirstBookmark() => Bookmark.At(this, Document.Outlines, 0);

        public PDFDocInfo GetDocInfo() => new PDFDocInfo(this);

        public enum ExtractFlag
        {
            e_annots_only
        }

        public pdftron.FDF.FDFDoc FDFExtract(ExtractFlag flag) => pdftron.FDF.FDFDoc.Extract(this);

        /// <summary>
        /// Puts the annotations onto their pages; those for pages the document lacks are left out.
        /// </summary>
        public void FDFMerge(pdftron.FDF.FDFDoc fdf)
        {
            foreach (var (page, annot) in fdf.Annots)
            {
                GetPage(page)?.AnnotPushBack(annot);
            }
        }

        /// <summary>
        /// Numbers the pages from the given page on as the label says.
        /// </summary>
        public void SetPageLabel(int pageNumber, PageLabel label)
        {
            var numbering = new PdfDictionary(Document);
            numbering.Elements["/S"] = new PdfName("/D");
            numbering.Elements["/St"] = new PdfInteger(label.Start);
            var nums = new PdfArray(Document);
            nums.Elements.Add(new PdfInteger(pageNumber - 1));
            nums.Elements.Add(numbering);
            var labels = new PdfDictionary(Document);
            labels.Elements["/Nums"] = nums;
            Document.Internals.Catalog.Elements["/PageLabels"] = labels;
            Changed();
        }

        /// <summary>
        /// Embeds the file in the document.
        /// </summary>
        public void AddFileAttachment(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                Document.AddEmbeddedFile(Path.GetFileName(path), stream);
            }
            Changed();
        }

        public void Close()
        {
            Document?.Close();
        }

        public void Dispose()
        {
            Document?.Dispose();
        }
    }

    /// <summary>
    /// The document's information dictionary, with custom entries of the program's own.
    /// </summary>
    public class PDFDocInfo
    {
        private readonly PDFDoc doc;

        internal PDFDocInfo(PDFDoc doc)
        {
            this.doc = doc;
        }

        public string GetCustomData(string key) => doc.Document.Info.Elements.GetString("/" + key) ?? "";

        public void SetCustomData(string key, string value)
        {
            doc.Document.Info.Elements["/" + key] = new PdfString(value, PdfStringEncoding.Unicode);
            doc.Changed();
        }
    }

    public class PageIterator
    {
        private readonly PDFDoc doc;
        private int current = 1;

        internal PageIterator(PDFDoc doc)
        {
            this.doc = doc;
        }

        public bool HasNext() => current <= doc.GetPageCount();

        public Page Current() => doc.GetPage(current);

        public void Next() => current++;

        public int GetPageNumber() => current;
    }

    /// <summary>
    /// A page of a document, found by its number each time, because the document is read anew after
    /// each save.
    /// </summary>
    public class Page
    {
        internal PDFDoc Owner { get; }
        private readonly int number;
        private readonly PdfPage created;

        internal Page(PDFDoc owner, int number)
        {
            Owner = owner;
            this.number = number;
        }

        internal Page(PDFDoc owner, PdfPage created)
        {
            Owner = owner;
            this.created = created;
        }

        internal PdfPage PdfPage => created ?? Owner.Document.Pages[number - 1];

        public enum Rotate
        {
            e_0,
            e_90,
            e_180,
            e_270
        }

        private bool Turned => GetRotation() == Rotate.e_90 || GetRotation() == Rotate.e_270;

        /// <summary>
        /// The width of the crop box, or of the media box where the page has none, as the page is
        /// shown, so after its rotation.
        /// </summary>
        public double GetPageWidth() => Turned ? PdfPage.EffectiveCropBoxReadOnly.Height : PdfPage.EffectiveCropBoxReadOnly.Width;

        public double GetPageHeight() => Turned ? PdfPage.EffectiveCropBoxReadOnly.Width : PdfPage.EffectiveCropBoxReadOnly.Height;

        /// <summary>
        /// Graphics that draw on the page as it is shown: upright, from the top left corner of its
        /// crop box. PDFsharp's own graphics take neither the box's corner nor the rotation into account.
        /// </summary>
        internal PdfSharp.Drawing.XGraphics ShownGraphics()
        {
            PdfRectangle box = PdfPage.EffectiveCropBoxReadOnly;
            var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(PdfPage, PdfSharp.Drawing.XGraphicsPdfPageOptions.Append);
            double height = graphics.PageSize.Height;
            switch (GetRotation())
            {
                case Rotate.e_90:
                    graphics.MultiplyTransform(new PdfSharp.Drawing.XMatrix(0, -1, 1, 0, box.X1, height - box.Y1));
                    break;
                case Rotate.e_180:
                    graphics.MultiplyTransform(new PdfSharp.Drawing.XMatrix(-1, 0, 0, -1, box.X2, height - box.Y1));
                    break;
                case Rotate.e_270:
                    graphics.MultiplyTransform(new PdfSharp.Drawing.XMatrix(0, 1, -1, 0, box.X2, height - box.Y2));
                    break;
                default:
                    graphics.TranslateTransform(box.X1, height - box.Y2);
                    break;
            }
            return graphics;
        }

        /// <summary>
        /// The page number, from 1.
        /// </summary>
        public int GetIndex() => number;

        public Rotate GetRotation() => (Rotate)(((PdfPage.Rotate % 360 + 360) % 360) / 90);

        public void SetRotation(Rotate angle)
        {
            PdfPage.Rotate = (int)angle * 90;
            Owner.Changed();
        }

        public static Rotate AddRotations(Rotate r0, Rotate r1) => (Rotate)(((int)r0 + (int)r1) % 4);

        public double GetUserUnitSize()
        {
            double unit = PdfPage.Elements.GetReal("/UserUnit");
            return unit > 0 ? unit : 1;
        }

        /// <summary>
        /// Scales the content and the page boxes by the factor.
        /// </summary>
        public void Scale(double factor)
        {
            PdfPage page = PdfPage;
            string matrix = string.Format(System.Globalization.CultureInfo.InvariantCulture, "q\n{0:0.#####} 0 0 {0:0.#####} 0 0 cm\n", factor);
            page.Contents.PrependContent().CreateStream(System.Text.Encoding.ASCII.GetBytes(matrix));
            page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("\nQ"));
            foreach (string box in new[] { "/MediaBox", "/CropBox" })
            {
                if (page.Elements.ContainsKey(box))
                {
                    PdfRectangle r = page.Elements.GetRectangle(box);
                    page.Elements.SetRectangle(box, new PdfRectangle(new PdfSharp.Drawing.XRect(r.X1 * factor, r.Y1 * factor, r.Width * factor, r.Height * factor)));
                }
            }
            Owner.Changed();
        }

        private PdfArray Annots(bool create)
        {
            PdfArray annots = PdfPage.Elements.GetArray("/Annots");
            if (annots == null && create)
            {
                annots = new PdfArray(Owner.Document);
                PdfPage.Elements["/Annots"] = annots;
            }
            return annots;
        }

        public void AnnotPushBack(Annot annot)
        {
            PdfDictionary dict = annot.ToDictionary(Owner.Document);
            dict.Elements["/P"] = PdfPage.Reference;
            Annots(true).Elements.Add(dict.Reference);
            Owner.Changed();
        }

        public void AnnotRemove(Annot annot)
        {
            PdfArray annots = Annots(false);
            for (int i = annots?.Elements.Count - 1 ?? -1; i >= 0; i--)
            {
                if (annots.Elements.GetDictionary(i)?.Elements.GetString("/NM") == annot.Id)
                {
                    annots.Elements.RemoveAt(i);
                    Owner.Changed();
                }
            }
        }

        public int GetNumAnnots() => Annots(false)?.Elements.Count ?? 0;

        public Annot GetAnnot(int index) => Annot.FromDictionary(Owner, Annots(false).Elements.GetDictionary(index));
    }

    public class Rect
    {
        public double x1;
        public double y1;
        public double x2;
        public double y2;

        public Rect()
        {
        }

        public Rect(double x1, double y1, double x2, double y2)
        {
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
        }

        public double Width() => Math.Abs(x2 - x1);

        public double Height() => Math.Abs(y2 - y1);

        /// <summary>
        /// Sets this rectangle to the intersection of the two, and tells whether it is non-empty.
        /// </summary>
        public bool IntersectRect(Rect r1, Rect r2)
        {
            x1 = Math.Max(Math.Min(r1.x1, r1.x2), Math.Min(r2.x1, r2.x2));
            y1 = Math.Max(Math.Min(r1.y1, r1.y2), Math.Min(r2.y1, r2.y2));
            x2 = Math.Min(Math.Max(r1.x1, r1.x2), Math.Max(r2.x1, r2.x2));
            y2 = Math.Min(Math.Max(r1.y1, r1.y2), Math.Max(r2.y1, r2.y2));
            return x2 > x1 && y2 > y1;
        }
    }

    public class ColorPt
    {
        private readonly double[] components;

        public ColorPt(double x = 0, double y = 0, double z = 0, double w = 0)
        {
            components = new[] { x, y, z, w };
        }

        public double Get(int index) => components[index];
    }

    public class Point
    {
        public double x;
        public double y;
    }

    public class QuadPoint
    {
        public Point p1 = new Point();
        public Point p2 = new Point();
        public Point p3 = new Point();
        public Point p4 = new Point();
    }

    /// <summary>
    /// A bookmark: one made by Create, or one of the document's outline read at its place among its siblings.
    /// </summary>
    public class Bookmark
    {
        internal string Title { get; private set; }
        internal Action Action { get; private set; }
        private PDFDoc doc;
        private PdfOutlineCollection siblings;
        private int index;

        public static Bookmark Create(PDFDoc doc, string title) => new Bookmark { Title = title };

        /// <summary>
        /// Puts the bookmark made by Create at the end of the outline's list.
        /// </summary>
        internal void Added(PDFDoc owner, PdfOutlineCollection list)
        {
            doc = owner;
            siblings = list;
            index = list.Count;
            list.Add(Title, Action?.Destination?.Page?.PdfPage);
            owner.Changed();
        }

        /// <summary>
        /// Puts the bookmark made by Create last under this one, which is in the outline.
        /// </summary>
        public void AddChild(Bookmark child)
        {
            child.Added(doc, siblings[index].Outlines);
        }

        internal static Bookmark At(PDFDoc doc, PdfOutlineCollection siblings, int index)
        {
            var bookmark = new Bookmark { doc = doc, siblings = siblings, index = index };
            if (index < siblings.Count)
            {
                PdfOutline outline = siblings[index];
                bookmark.Title = outline.Title;
                int page = Enumerable.Range(0, doc.Document.PageCount).FirstOrDefault(i => ReferenceEquals(doc.Document.Pages[i], outline.DestinationPage)) + 1;
                bookmark.Action = Action.CreateGoto(Destination.CreateFit(outline.DestinationPage == null ? null : doc.GetPage(page)));
            }
            return bookmark;
        }

        public bool IsValid() => Title != null;

        public string GetTitle() => Title;

        public bool IsOpen() => siblings != null && index < siblings.Count && siblings[index].Opened;

        public bool HasChildren() => siblings != null && index < siblings.Count && siblings[index].HasChildren;

        public Bookmark GetFirstChild() => HasChildren() ? At(doc, siblings[index].Outlines, 0) : new Bookmark();

        public Bookmark GetNext() => siblings == null ? new Bookmark() : At(doc, siblings, index + 1);

        public Action GetAction() => Action ?? new Action();

        public void SetAction(Action action)
        {
            Action = action;
        }
    }

    public class Destination
    {
        internal Page Page { get; private set; }

        public static Destination CreateFit(Page page) => new Destination { Page = page };

        public Page GetPage() => Page;
    }

    public class ActionParameter
    {
        public ActionParameter(Action action)
        {
            Action = action;
        }

        internal Action Action { get; }
    }

    public class Action
    {
        internal Destination Destination { get; private set; }

        public static Action CreateGoto(Destination destination) => new Action { Destination = destination };

        public Destination GetDest() => Destination ?? new Destination();

        public bool IsValid() => Destination != null;
    }
}
