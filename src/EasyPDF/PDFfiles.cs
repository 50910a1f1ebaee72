using EasyPDF.Reporting;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace EasyPDF
{
    /// <summary>
    /// A list of PDF files, merged by the PDF engine that the program hands in through delegateMergeFunction.
    /// </summary>
    public class PDFfiles : ObservableCollection<PDFfile>
    {
        public delegate void DelegateMergeFunction(PDFfiles srcFiles, string dstFilePath, bool doubleSided, bool importBookmarks, bool insertFilenamesAsNewBookmarks, bool flattenAnnotations);

        public static DelegateMergeFunction delegateMergeFunction;

        public delegate bool DelegateCancellationPending();

        public DelegateCancellationPending delegateCancelPending;

        public event EasyProgressEvent ProgressUpdate;

        /// <summary>
        /// Merges the files in their order into fileNameWithoutExtension + ".pdf", or into a new temp
        /// file when no name is given, and returns its path; null when cancelled before it starts.
        /// Unsaved changes are saved first when asked, so the merge reads them from the files.
        /// </summary>
        public string Merge(string fileNameWithoutExtension = null, bool doubleSided = false, bool importBookmarks = true,
            bool insertFilenamesAsNewBookmarks = false, bool flattenAnnotations = false, bool saveModifiedFilesFirst = true, bool closeFilesAfterMerge = false)
        {
            if (delegateCancelPending != null && delegateCancelPending())
            {
                return null;
            }
            ProgressUpdate?.Invoke(EasyProgressReport.Of(EasyProcessType.Merge, EasyPDFStatusMessage.MergePreparing, 0, Count));
            if (saveModifiedFilesFirst)
            {
                foreach (PDFfile file in this.Where(f => f.IsModified))
                {
                    file.Save();
                }
            }
            string destination = (fileNameWithoutExtension ?? Configuration.GetUniqTempFilename("")) + ".pdf";
            delegateMergeFunction(this, destination, doubleSided, importBookmarks, insertFilenamesAsNewBookmarks, flattenAnnotations);
            if (closeFilesAfterMerge)
            {
                CloseAll();
            }
            ProgressUpdate?.Invoke(EasyProgressReport.Of(EasyProcessType.Merge, EasyPDFStatusMessage.Done, Count, Count));
            return destination;
        }

        public void CloseAll()
        {
            foreach (PDFfile file in this)
            {
                file.Close();
            }
        }

        public void DisposeAll()
        {
            foreach (PDFfile file in this)
            {
                file.Dispose();
            }
        }

        public void SortByFilename(bool ascending)
        {
            var sorted = (ascending ? this.OrderBy(f => f.OriginalFileName, StringComparer.CurrentCultureIgnoreCase)
                                    : this.OrderByDescending(f => f.OriginalFileName, StringComparer.CurrentCultureIgnoreCase)).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                Move(IndexOf(sorted[i]), i);
            }
        }
    }
}
