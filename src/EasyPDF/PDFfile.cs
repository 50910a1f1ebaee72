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

        internal PDFtronFile Pdf { get; private set; }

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
                Close();
                originalFullPathName = value;
                if (!string.IsNullOrEmpty(value))
                {
                    Pdf = new PDFtronFile(value, Password);
                    OriginalFileName = Path.GetFileName(value);
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(PageCount));
            }
        }

        public string OriginalFileName
        {
            get => originalFileName;
            set { originalFileName = value; OnPropertyChanged(); }
        }

        public int PageCount => Pdf?.PageCount ?? 0;

        public string Password { get; set; }

        public bool IsModified => Pdf?.IsModified ?? false;

        public bool ConvertToPDFA { get; set; }

        public bool MustOCRScan { get; set; }

        public string OCRLanguage { get; set; }

        public string StatusString
        {
            get => statusString;
            set { statusString = value; OnPropertyChanged(); }
        }

        public ObservableCollection<SplitData> SplitCollection { get; set; }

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
        /// Reads the file again from disk.
        /// </summary>
        public void Reload()
        {
            OriginalFullPathName = OriginalFullPathName;
        }

        public void Close()
        {
            Pdf?.Dispose();
            Pdf = null;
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
