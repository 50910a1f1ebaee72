using EasyPDF.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace EasyPDF
{
    public enum EasyBookmarkType
    {
        Document,
        Heading,
        Frontpage,
        TableOfContent
    }

    /// <summary>
    /// A row of a legal binder: a document, a heading over other rows, the front page or the table
    /// of contents.
    /// </summary>
    public class EasyBookmark : INotifyPropertyChanged
    {
        private DateTime? date;
        private string annex;
        private string title;
        private string filename;
        private EasyBookmarks children;
        private readonly Dictionary<string, object> previousValues = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            previousValues[name] = field;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public DateTime? Date { get => date; set => Set(ref date, value); }
        public string Annex { get => annex; set => Set(ref annex, value); }
        public string Title { get => title; set => Set(ref title, value); }
        public string Filename { get => filename; set => Set(ref filename, value); }
        public EasyBookmarkType BookmarkType { get; set; }
        public int PageCount { get; set; }
        public long FileSize { get; set; }

        public EasyBookmarks Children { get => children; set => Set(ref children, value); }

        /// <summary>
        /// The binder's copy of the row's file.
        /// </summary>
        [JsonIgnore]
        public PDFfile File { get; set; }

        /// <summary>
        /// Where the row's pages are in a saved binder.
        /// </summary>
        public int FirstPage { get; set; }
        public int LastPage { get; set; }

        [JsonIgnore]
        public bool ShouldHaveAFile => BookmarkType == EasyBookmarkType.Document || BookmarkType == EasyBookmarkType.Frontpage;

        /// <summary>
        /// Puts back the value the property had before its last change.
        /// </summary>
        public void RestoreValue(string propertyName)
        {
            if (previousValues.TryGetValue(propertyName, out object value))
            {
                GetType().GetProperty(propertyName).SetValue(this, value);
            }
        }

        public void PopulateWithDataFromPdfFile(PDFfile pdfFile)
        {
            if (pdfFile == null)
            {
                return;
            }
            File = pdfFile;
            Filename = pdfFile.OriginalFileName;
            PageCount = pdfFile.PageCount;
            FileSize = System.IO.File.Exists(pdfFile.OriginalFullPathName) ? new FileInfo(pdfFile.OriginalFullPathName).Length : 0;
        }

        /// <summary>
        /// Takes the file's data and guesses annex, title and date from its name; with overwrite
        /// false, values already set are kept.
        /// </summary>
        public void PopulateByBestGuesses(PDFfile pdfFile, bool overwrite, bool hideAnnex)
        {
            PopulateWithDataFromPdfFile(pdfFile);
            if (pdfFile != null)
            {
                Guess(Path.GetFileNameWithoutExtension(pdfFile.OriginalFileName ?? ""), overwrite, hideAnnex);
            }
        }

        public void PopulateByBestGuesses(string description, bool hideAnnex)
        {
            Guess(Path.GetFileNameWithoutExtension(description ?? ""), true, hideAnnex);
        }

        private void Guess(string name, bool overwrite, bool hideAnnex)
        {
            string guessedTitle = name;
            string guessedAnnex = "";
            if (PDFPlusPlus.BusinessLogic.Toolbox.AnalyseFileName(name, out _, out string number))
            {
                guessedAnnex = number;
                guessedTitle = Regex.Replace(name, @"^\s*(" + PDFPlusPlus.Properties.Resources.RegexAppendixNames + @")\s*" + Regex.Escape(number) + @"[\s\-_.]*", "", RegexOptions.IgnoreCase);
            }
            Match found = Regex.Match(name, @"(\d{4})-(\d{2})-(\d{2})|(\d{2})[-.](\d{2})[-.](\d{4})");
            if (found.Success && (overwrite || Date == null)
                && DateTime.TryParse(found.Groups[1].Success ? found.Value : found.Groups[6].Value + "-" + found.Groups[5].Value + "-" + found.Groups[4].Value, out DateTime guessedDate))
            {
                Date = guessedDate;
            }
            if (overwrite || string.IsNullOrEmpty(Title))
            {
                Title = guessedTitle.Trim();
            }
            if (overwrite || string.IsNullOrEmpty(Annex))
            {
                Annex = hideAnnex ? "" : guessedAnnex;
            }
        }

        /// <summary>
        /// A copy of the row and its children, sharing their files.
        /// </summary>
        public EasyBookmark Clone()
        {
            var copy = (EasyBookmark)MemberwiseClone();
            copy.Children = Children == null ? null : new EasyBookmarks(Children.Select(c => c.Clone()));
            return copy;
        }
    }

    /// <summary>
    /// The rows of a binder level. SomethingChanged is raised for a change at this level or any level below.
    /// </summary>
    public class EasyBookmarks : ObservableCollection<EasyBookmark>
    {
        public event NotifyCollectionChangedEventHandler SomethingChanged;

        public EasyBookmarks()
        {
        }

        public EasyBookmarks(IEnumerable<EasyBookmark> bookmarks) : base(bookmarks)
        {
            foreach (EasyBookmark bookmark in this)
            {
                Follow(bookmark);
            }
        }

        private void Follow(EasyBookmark bookmark)
        {
            if (bookmark.Children != null)
            {
                bookmark.Children.SomethingChanged += (s, e) => SomethingChanged?.Invoke(s, e);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            foreach (EasyBookmark bookmark in e.NewItems?.Cast<EasyBookmark>() ?? Enumerable.Empty<EasyBookmark>())
            {
                Follow(bookmark);
            }
            base.OnCollectionChanged(e);
            SomethingChanged?.Invoke(this, e);
        }

        public bool IsFrontpageSet => this.Any(b => b.BookmarkType == EasyBookmarkType.Frontpage);

        public bool IsTableOfContentSet => this.Any(b => b.BookmarkType == EasyBookmarkType.TableOfContent);

        /// <summary>
        /// All rows, depth first.
        /// </summary>
        public IEnumerable<EasyBookmark> All() => this.SelectMany(b => new[] { b }.Concat(b.Children?.All() ?? Enumerable.Empty<EasyBookmark>()));

        /// <summary>
        /// The list that holds the row, at this level or below; null when none does.
        /// </summary>
        public EasyBookmarks ListOf(EasyBookmark bookmark)
        {
            return Contains(bookmark) ? this : this.Select(b => b.Children?.ListOf(bookmark)).FirstOrDefault(l => l != null);
        }

        /// <summary>
        /// The row whose children the list is; null for this level.
        /// </summary>
        public EasyBookmark OwnerOf(EasyBookmarks list) => All().FirstOrDefault(b => b.Children == list);

        public void SortByAnnex(bool ascending, bool recursive) => Sort(b => NaturalKey(b.Annex), ascending, recursive);

        public void SortByDate(bool ascending, bool recursive) => Sort(b => b.Date?.ToString("o") ?? "", ascending, recursive);

        public void SortByTitle(bool ascending, bool recursive) => Sort(b => b.Title ?? "", ascending, recursive);

        private static string NaturalKey(string text) => Regex.Replace(text ?? "", @"\d+", m => m.Value.PadLeft(10, '0'));

        /// <summary>
        /// Sorts in place; the front page and the table of contents stay first.
        /// </summary>
        private void Sort(Func<EasyBookmark, string> key, bool ascending, bool recursive)
        {
            var fixedFirst = this.Where(b => b.BookmarkType == EasyBookmarkType.Frontpage || b.BookmarkType == EasyBookmarkType.TableOfContent);
            var rest = this.Except(fixedFirst);
            var sorted = fixedFirst.Concat(ascending ? rest.OrderBy(key, StringComparer.CurrentCultureIgnoreCase) : rest.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase)).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                Move(IndexOf(sorted[i]), i);
            }
            if (recursive)
            {
                foreach (EasyBookmark bookmark in this.Where(b => b.Children != null))
                {
                    bookmark.Children.Sort(key, ascending, true);
                }
            }
        }
    }
}
