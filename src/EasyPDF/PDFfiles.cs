using System.Collections.ObjectModel;

namespace EasyPDF
{
    /// <summary>
    /// A list of PDF files, merged by the PDF engine that the program hands in through delegateMergeFunction.
    /// </summary>
    public class PDFfiles : ObservableCollection<PDFfile>
    {
        public delegate void DelegateMergeFunction(PDFfiles srcFiles, string dstFilePath, bool doubleSided, bool importBookmarks, bool insertFilenamesAsNewBookmarks, bool flattenAnnotations);

        public static DelegateMergeFunction delegateMergeFunction;
    }
}
