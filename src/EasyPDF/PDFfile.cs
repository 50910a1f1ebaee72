using EasyPDF.Reporting;
using pdftron.PDF;
using pdftron.SDF;
using PDFPlusPlus.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EasyPDF
{
    /// <summary>
    /// A PDF on disk with the settings the tools edit and the operations they call.
    /// </summary>
    public class PDFfile : INotifyPropertyChanged, IDisposable
    {
        private string originalFullPathName;
        private string originalFileName;
        private string statusString;

        public event PropertyChangedEventHandler PropertyChanged;

        private PDFtronFile pdf;

        /// <summary>
        /// The open document; a closed file opens it from its path again when it is next used.
        /// </summary>
        internal PDFtronFile Pdf => pdf ?? Open();

        public PDFfile()
        {
        }

        public PDFfile(string fullPath)
        {
            OriginalFullPathName = fullPath;
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Setting the path (re)opens the file.
        /// </summary>
        public string OriginalFullPathName
        {
            get => originalFullPathName;
            set
            {
                originalFullPathName = value;
                Reload();
                if (pdf != null)
                {
                    OriginalFileName = Path.GetFileName(value);
                    IsLegalBinder = pdf.Doc.GetDocInfo().GetCustomData(BinderDocument.DataKey).Length > 0;
                }
                OnPropertyChanged();
            }
        }

        private PDFtronFile Open()
        {
            return string.IsNullOrEmpty(originalFullPathName) ? null : pdf = new PDFtronFile(originalFullPathName, Password);
        }

        public string OriginalFileName
        {
            get => originalFileName;
            set { originalFileName = value; OnPropertyChanged(); }
        }

        public int PageCount => Pdf?.PageCount ?? 0;

        public string Password { get; set; }

        public bool IsModified => pdf?.IsModified ?? false;

        public bool ConvertToPDFA { get; set; }

        public string OCRLanguage { get; set; }

        public string StatusString
        {
            get => statusString;
            set { statusString = value; OnPropertyChanged(); }
        }

        public ObservableCollection<SplitData> SplitCollection { get; set; } = new ObservableCollection<SplitData>();

        public string SaveAsFilename { get; set; }

        /// <summary>
        /// The pages stamped; 0 or less means from the first or to the last page.
        /// </summary>
        public int PageRangeStart { get; set; }
        public int PageRangeEnd { get; set; }

        private string annexLine;
        private string annexNumber;
        private string secondLine;

        public string AnnexLine
        {
            get => annexLine;
            set { annexLine = value; OnPropertyChanged(); }
        }

        public string AnnexNumber
        {
            get => annexNumber;
            set { annexNumber = value; OnPropertyChanged(); }
        }

        public string SecondLine
        {
            get => secondLine;
            set { secondLine = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The stamp's distance from the right and top edges, in millimetres.
        /// </summary>
        public float StampMarginRight { get; set; } = float.Parse(PDFPlusPlus.Properties.Resources.dsStampMarginRight, System.Globalization.CultureInfo.InvariantCulture);
        public float StampMarginTop { get; set; } = float.Parse(PDFPlusPlus.Properties.Resources.dsStampMarginTop, System.Globalization.CultureInfo.InvariantCulture);

        public bool PermanentStamps { get; set; } = Configuration.Instance.PermanentStamps;
        public string Template { get; set; }
        public bool? AutoPlaceStampsToPrint { get; set; }
        public bool? MustTrytoRecompress { get; set; }
        public bool? Optimize { get; set; }
        public bool? IsLegalBinder { get; set; }
        public bool MustAnalyseForRedaction { get; set; }
        public bool MustResizeFirstPageToA4 { get; set; }
        public bool EnableMemoryOptimization { get; set; }

        /// <summary>
        /// The page where numbering starts, and the number it gets.
        /// </summary>
        public int PageNumberOffset { get; set; } = 1;
        public int PageNumberFirst { get; set; } = 1;
        public bool PageNumberVerticalAlignBottom { get; set; } = true;
        public bool? PageNumberCentered { get; set; }
        public bool DoublePage { get; set; }

        /// <summary>
        /// Called by the Multi tool's flag setters with the new value and the file.
        /// </summary>
        public Action<bool, PDFfile> OnStampSelectionChanged { get; set; }
        public Action<bool, PDFfile> OnPagenumberSelectionChanged { get; set; }
        public Action<bool, PDFfile> OnOcrSelectionChanged { get; set; }

        private bool mustApplyStamp;
        private bool mustApplyPageNumbers;
        private bool mustOCRScan;

        public bool MustApplyStamp
        {
            get => mustApplyStamp;
            set { mustApplyStamp = value; OnPropertyChanged(); OnStampSelectionChanged?.Invoke(value, this); }
        }

        public bool MustApplyPageNumbers
        {
            get => mustApplyPageNumbers;
            set { mustApplyPageNumbers = value; OnPropertyChanged(); OnPagenumberSelectionChanged?.Invoke(value, this); }
        }

        public bool MustOCRScan
        {
            get => mustOCRScan;
            set { mustOCRScan = value; OnPropertyChanged(); OnOcrSelectionChanged?.Invoke(value, this); }
        }

        public delegate bool DelegateCancellationPending();

        public DelegateCancellationPending delegateCancelPending;

        public event EasyProgressEvent SplitProgressUpdate;

        private bool IsCancellationPending() => delegateCancelPending != null && delegateCancelPending();

        public bool ValidatePagelist(string pagelist) => ParsePagelist(pagelist, PageCount) != null;

        /// <summary>
        /// Turns the pages of the list by the angle (90, 180, 270 or -90); false when the list is invalid.
        /// </summary>
        public bool RotatePages(string pagelist, int angle)
        {
            List<int> pages = ParsePagelist(pagelist, PageCount);
            if (pages == null)
            {
                return false;
            }
            foreach (int page in pages.Distinct())
            {
                Pdf.Doc.GetPage(page).RotatePage(angle);
            }
            return true;
        }

        public string GetPortraitPagelist() => Pagelist(page => page.GetPageWidth() <= page.GetPageHeight());

        public string GetLandscapePagelist() => Pagelist(page => page.GetPageWidth() > page.GetPageHeight());

        /// <summary>
        /// The pages that fit, as a page list such as "1,3-5".
        /// </summary>
        private string Pagelist(Func<Page, bool> fits)
        {
            var ranges = new List<string>();
            for (int page = 1; page <= PageCount; page++)
            {
                if (!fits(Pdf.Doc.GetPage(page))) continue;
                int last = page;
                while (last < PageCount && fits(Pdf.Doc.GetPage(last + 1))) last++;
                ranges.Add(last == page ? page.ToString() : page + "-" + last);
                page = last;
            }
            return string.Join(",", ranges);
        }

        private List<Tuple<string, int>> bookmarks = new List<Tuple<string, int>>();

        /// <summary>
        /// Reads the top-level bookmarks and the pages they go to.
        /// </summary>
        public void AnalyseBookmarks()
        {
            bookmarks = new List<Tuple<string, int>>();
            for (Bookmark bookmark = Pdf.Doc.GetFirstBookmark(); bookmark.IsValid(); bookmark = bookmark.GetNext())
            {
                Page page = bookmark.GetAction().GetDest().GetPage();
                if (page != null)
                {
                    bookmarks.Add(Tuple.Create(bookmark.GetTitle(), page.GetIndex()));
                }
            }
        }

        /// <summary>
        /// One split entry per top-level bookmark: from its page to the page before the next one's,
        /// named by its title.
        /// </summary>
        public void GenerateSplitListfromBookmarks()
        {
            SplitCollection = SplitCollection ?? new ObservableCollection<SplitData>();
            var starts = bookmarks.OrderBy(b => b.Item2).ToList();
            for (int i = 0; i < starts.Count; i++)
            {
                int last = i + 1 < starts.Count ? Math.Max(starts[i].Item2, starts[i + 1].Item2 - 1) : PageCount;
                SplitCollection.Add(new SplitData
                {
                    Pagelist = starts[i].Item2 == last ? last.ToString() : starts[i].Item2 + "-" + last,
                    ResultingFilename = string.Join("_", starts[i].Item1.Split(Path.GetInvalidFileNameChars())) + ".pdf"
                });
            }
        }

        /// <summary>
        /// Writes the pages, in order, into parts of at most maxBytes each (a page larger than that
        /// goes alone), named after basePath with "_1", "_2", ...
        /// </summary>
        public List<string> SplitByFilesize(int maxBytes, string basePath)
        {
            basePath = basePath ?? Path.Combine(Configuration.appTempFolder, OriginalFileName ?? "split.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(basePath));
            var parts = new List<string>();
            int first = 1;
            while (first <= PageCount && !IsCancellationPending())
            {
                int last = first;
                while (last < PageCount && SizeOf(first, last + 1) <= maxBytes) last++;
                string path = Path.Combine(Path.GetDirectoryName(basePath), Path.GetFileNameWithoutExtension(basePath) + "_" + (parts.Count + 1) + ".pdf");
                using (PDFDoc part = Part(first, last))
                {
                    part.Save(path, SDFDoc.SaveOptions.e_remove_unused);
                }
                parts.Add(path);
                SplitProgressUpdate?.Invoke(EasyProgressReport.Of(EasyProcessType.Split, EasyPDFStatusMessage.InProgress, last, PageCount));
                first = last + 1;
            }
            return parts;
        }

        private int SizeOf(int first, int last)
        {
            using (PDFDoc part = Part(first, last))
            using (var stream = new MemoryStream())
            {
                part.Save(stream, SDFDoc.SaveOptions.e_remove_unused);
                return (int)stream.Length;
            }
        }

        private PDFDoc Part(int first, int last)
        {
            var part = new PDFDoc();
            for (int page = first; page <= last; page++)
            {
                part.PagePushBack(Pdf.Doc.GetPage(page));
            }
            return part;
        }

        /// <summary>
        /// Numbers the pages from the first on, starting at the given number.
        /// </summary>
        public void SetPageLabel(int startAt)
        {
            Pdf.Doc.SetPageLabel(1, PageLabel.Create(Pdf.Doc, PageLabel.Style.e_decimal, "", startAt));
        }

        public void AddAttachment(string path)
        {
            Pdf.Doc.AddFileAttachment(path);
        }

        /// <summary>
        /// The pages to turn, and by how much, when the Stamp tool processes the file.
        /// </summary>
        public string RotatePageRange { get; set; }
        public int RotationAngle { get; set; }

        public event EasyProgressEvent RedactProgressUpdate;

        private volatile bool cancelBackground;
        private readonly System.Threading.ManualResetEventSlim backgroundIdle = new System.Threading.ManualResetEventSlim(true);

        /// <summary>
        /// Whether an image is shown at less than 150 dots per inch; set by CheckIfFileContainsLowDPIImages.
        /// </summary>
        public bool ContainsLowDPIImages { get; private set; }

        /// <summary>
        /// Looks through the pages' images; a cancellable check stops at CancelBackgroundTasksAndWait.
        /// </summary>
        public void CheckIfFileContainsLowDPIImages(bool cancellable)
        {
            backgroundIdle.Reset();
            cancelBackground = false;
            try
            {
                ContainsLowDPIImages = false;
                PDFDoc doc = Pdf?.Doc;
                for (int number = 1; doc != null && number <= doc.GetPageCount() && !ContainsLowDPIImages && !(cancellable && cancelBackground); number++)
                {
                    using (var reader = new ElementReader())
                    {
                        reader.Begin(doc.GetPage(number));
                        for (Element element = reader.Next(); element != null && !ContainsLowDPIImages; element = reader.Next())
                        {
                            var box = new Rect();
                            ContainsLowDPIImages = element.GetType() == Element.Type.e_image && element.GetImageWidth() > 0
                                && element.GetBBox(box) && box.Width() > 0 && element.GetImageWidth() / (box.Width() / 72) < 150;
                        }
                    }
                }
                OnPropertyChanged(nameof(ContainsLowDPIImages));
            }
            finally
            {
                backgroundIdle.Set();
            }
        }

        public void CancelBackgroundTasksAndWait()
        {
            cancelBackground = true;
            backgroundIdle.Wait();
        }

        /// <summary>
        /// Whether the file on disk can no longer be read as a whole.
        /// </summary>
        public bool IsPDFCorrupted()
        {
            try
            {
                using (var doc = new PDFDoc(OriginalFullPathName))
                {
                    for (int page = 1; page <= doc.GetPageCount(); page++)
                    {
                        doc.GetPage(page).GetPageWidth();
                    }
                    return !doc.InitSecurityHandler(Password);
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The markings of the file (its annotations that are search results) as JSON.
        /// </summary>
        public void ExportAnnotationsAsJsonFile(string path)
        {
            var results = new List<SearchResult>();
            for (int number = 1; number <= PageCount; number++)
            {
                Page page = Pdf.Doc.GetPage(number);
                for (int i = 0; i < page.GetNumAnnots(); i++)
                {
                    results.AddRange(page.GetAnnot(i).AsSearchResult(number));
                }
            }
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(results));
        }

        public void ImportAnnotationsFromJsonFile(string path)
        {
            var results = new SearchResults();
            foreach (SearchResult result in Newtonsoft.Json.JsonConvert.DeserializeObject<List<SearchResult>>(File.ReadAllText(path)))
            {
                results.Add(result);
            }
            Pdf.MarkWithAnnotations(results);
        }

        public void ExportAnnotationsAsXfdfFile(string path)
        {
            using (var fdf = Pdf.Doc.FDFExtract(PDFDoc.ExtractFlag.e_annots_only))
            {
                fdf.SaveAsXFDF(path);
            }
        }

        /// <summary>
        /// Puts the annotations of an XFDF file onto the pages, those of pages firstPage to lastPage
        /// (-1 for the last) moved by pageOffset pages; with replace, the annotations those pages
        /// had are removed first.
        /// </summary>
        public void ImportAnnotationsFromXfdfFile(string path, int pageOffset, int firstPage, int lastPage, bool replace)
        {
            using (var fdf = pdftron.FDF.FDFDoc.CreateFromXFDF(path))
            {
                int last = lastPage < 0 ? int.MaxValue : lastPage;
                var chosen = fdf.Annots.Where(a => a.page >= firstPage && a.page <= last).Select(a => (page: a.page + pageOffset, a.annot)).ToList();
                if (replace)
                {
                    foreach (Page page in chosen.Select(a => Pdf.Doc.GetPage(a.page)).Where(p => p != null))
                    {
                        for (int i = page.GetNumAnnots() - 1; i >= 0; i--)
                        {
                            page.AnnotRemove(page.GetAnnot(i));
                        }
                    }
                }
                fdf.Annots.Clear();
                fdf.Annots.AddRange(chosen);
                Pdf.Doc.FDFMerge(fdf);
            }
        }

        /// <summary>
        /// Web links to a page of this document ("#page=N") become links to that page.
        /// </summary>
        public void RecreateDocumentlinkFromWebLinks()
        {
            for (int number = 1; number <= PageCount; number++)
            {
                Page page = Pdf.Doc.GetPage(number);
                for (int i = page.GetNumAnnots() - 1; i >= 0; i--)
                {
                    Annot annot = page.GetAnnot(i);
                    var target = annot.GetType() == Annot.Type.e_Link ? System.Text.RegularExpressions.Regex.Match(new pdftron.PDF.Annots.Link(annot).GetURI() ?? "", @"#page=(\d+)$") : null;
                    if (target?.Success == true && Pdf.Doc.GetPage(int.Parse(target.Groups[1].Value)) is Page destination)
                    {
                        var link = new pdftron.PDF.Annots.Link(annot);
                        link.SetDestination(Destination.CreateFit(destination));
                        page.AnnotRemove(annot);
                        page.AnnotPushBack(link);
                    }
                }
            }
        }

        /// <summary>
        /// The pages of a page list such as "1-3,6,10-15" in the order written, or null when the list
        /// is empty, malformed or names a page outside 1..pageCount.
        /// </summary>
        internal static List<int> ParsePagelist(string pagelist, int pageCount)
        {
            if (string.IsNullOrWhiteSpace(pagelist))
            {
                return null;
            }
            var pages = new List<int>();
            foreach (string part in pagelist.Split(','))
            {
                string[] ends = part.Split('-');
                if (ends.Length > 2 || !int.TryParse(ends[0].Trim(), out int first) || !int.TryParse(ends[ends.Length - 1].Trim(), out int last)
                    || first < 1 || last < first || last > pageCount)
                {
                    return null;
                }
                pages.AddRange(Enumerable.Range(first, last - first + 1));
            }
            return pages;
        }

        public void Save()
        {
            Pdf.Save();
        }

        public void SaveAs(string path)
        {
            Pdf.Save(path);
        }

        /// <summary>
        /// Reads the file again from disk; the name it was given stays.
        /// </summary>
        public void Reload()
        {
            Close();
            Open();
            OnPropertyChanged(nameof(PageCount));
        }

        public void Close()
        {
            pdf?.Dispose();
            pdf = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }
    }
}
