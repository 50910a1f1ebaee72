/*
 * Builds throwaway PDFs with PdfSharp and reads their text back with PdfPig, so tests can make
 * inputs and check outputs independently of the code under test. Every file gets a random name in
 * the system temp folder and is left there.
 */
using PdfSharp.Pdf;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PDFPlusPlus.Tests
{
    /// <summary>
    /// PDFs made for the tests, and what a PDF reader finds in them.
    /// </summary>
    internal static class TestPdf
    {
        /// <summary>
        /// GetRandomFileName already has a dot and extension, and the given extension is appended
        /// after it. An empty extension therefore gives a bare random name, which some tests use as
        /// a folder.
        /// </summary>
        internal static string NewPath(string extension = ".pdf") => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);

        /// <summary>
        /// A4 pages, each showing its text in Helvetica at the top left.
        /// </summary>
        internal static string Create(params string[] pageTexts)
        {
            string path = NewPath();
            using (var document = new PdfDocument())
            {
                foreach (string text in pageTexts)
                {
                    PdfPage page = document.AddPage();
                    // Each page gets a hand-built resource dictionary that names a standard Type1
                    // Helvetica font F1, which needs no embedded font program.
                    var font = new PdfDictionary(document);
                    font.Elements["/Type"] = new PdfName("/Font");
                    font.Elements["/Subtype"] = new PdfName("/Type1");
                    font.Elements["/BaseFont"] = new PdfName("/Helvetica");
                    var fonts = new PdfDictionary(document);
                    fonts.Elements["/F1"] = font;
                    var resources = new PdfDictionary(document);
                    resources.Elements["/Font"] = fonts;
                    page.Elements["/Resources"] = resources;
                    var content = new PdfDictionary(document);
                    // The stream selects F1 at 12 points and shows the text at 72,760. An empty
                    // text still produces a page.
                    content.CreateStream(Encoding.ASCII.GetBytes("BT /F1 12 Tf 72 760 Td (" + text + ") Tj ET"));
                    // The stream is registered as an indirect object so that /Contents can refer
                    // to it.
                    document.Internals.AddObject(content);
                    page.Elements["/Contents"] = content.Reference;
                }
                document.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Changes the file's document and saves it in its place.
        /// </summary>
        internal static void Modify(string path, System.Action<PdfDocument> change)
        {
            // The document is opened for modification, and the change is saved over the same path.
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                change(document);
                document.Save(path);
            }
        }

        internal static List<string> PageTexts(string path)
        {
            using (var document = UglyToad.PdfPig.PdfDocument.Open(path))
            {
                // Words on each page are joined with single spaces, so a page with no words gives
                // an empty string.
                return document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(w => w.Text))).ToList();
            }
        }
    }
}
