// Plain stand-ins for the parts of PDFTron that need a renderer or a converter which no served
// package has: PDFDraw gives a blank white bitmap of the page's size, HTML2PDF converts nothing,
// PDFACompliance writes the document unchanged, and the viewer (PDFViewWPF with its ToolManager and
// ActionUtils) holds its document, page and tool and draws nothing.
using System;
using System.Drawing;
using System.IO;

namespace pdftron.PDF
{
    public class PDFDraw : IDisposable
    {
        private double dpi = 92;

        public void SetDPI(double dpi)
        {
            this.dpi = dpi;
        }

        public Bitmap GetBitmap(Page page)
        {
            var bitmap = new Bitmap(Math.Max(1, (int)(page.GetPageWidth() * dpi / 72)), Math.Max(1, (int)(page.GetPageHeight() * dpi / 72)));
            bitmap.SetResolution((float)dpi, (float)dpi);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
            }
            return bitmap;
        }

        public void Dispose()
        {
        }
    }

    public class PrinterMode
    {
        public enum PaperSize
        {
            e_a4
        }
    }

    public class HTML2PDF
    {
        public void SetPaperSize(PrinterMode.PaperSize size)
        {
        }

        public void SetPDFCompression(bool compress)
        {
        }

        public void InsertFromURL(string url)
        {
        }

        /// <summary>
        /// There is no HTML renderer: nothing is converted.
        /// </summary>
        public bool Convert(PDFDoc doc) => false;

        public string GetLog() => "No HTML renderer is available.";
    }

    public class PDFViewWPF : System.Windows.Controls.Control
    {
        private PDFDoc doc;
        private int currentPage = 1;

        public delegate void CurrentPageNumberChangedHandler(PDFViewWPF viewer, int currentPage, int totalPages);

        /// <summary>
        /// Raised when SetCurrentPage shows another page.
        /// </summary>
        public event CurrentPageNumberChangedHandler CurrentPageNumberChanged;

        public PDFDoc GetDoc() => doc;

        public void SetDoc(PDFDoc doc)
        {
            this.doc = doc;
            currentPage = 1;
        }

        public int GetCurrentPage() => currentPage;

        public bool SetCurrentPage(int pageNumber)
        {
            if (doc == null || pageNumber < 1 || pageNumber > doc.GetPageCount())
            {
                return false;
            }
            currentPage = pageNumber;
            CurrentPageNumberChanged?.Invoke(this, pageNumber, doc.GetPageCount());
            return true;
        }
    }
}

namespace pdftron.PDF.Tools
{
    /// <summary>
    /// Holds the tool the viewer's user works with; the plain viewer draws nothing with it.
    /// </summary>
    public class ToolManager
    {
        public enum ToolType
        {
            e_pan,
            e_text_select,
            e_line_create,
            e_rect_create,
            e_text_highlight,
            e_annot_edit
        }

        public ToolManager(PDFViewWPF view)
        {
            View = view;
        }

        public PDFViewWPF View { get; }

        public ToolType CurrentTool { get; private set; }

        public void CreateTool(ToolType type)
        {
            CurrentTool = type;
        }
    }
}

namespace pdftron.PDF.Tools.Utilities
{
    public static class ActionUtils
    {
        /// <summary>
        /// A go-to action shows its page.
        /// </summary>
        public static void ExecuteAction(ActionParameter parameter, PDFViewWPF view)
        {
            Page page = parameter.Action?.GetDest().GetPage();
            if (page != null)
            {
                view.SetCurrentPage(page.GetIndex());
            }
        }
    }
}

namespace pdftron.PDF.PDFA
{
    public class PDFACompliance : IDisposable
    {
        private readonly string path;

        public enum Conformance
        {
            e_Level3B
        }

        public enum ErrorCode
        {
            e_PDFA0_1_0
        }

        public PDFACompliance(bool convert, string path, string password, Conformance conf, ErrorCode[] exceptions, int maxRefObjs, bool firstStop)
        {
            this.path = path;
        }

        /// <summary>
        /// No served package makes PDF/A: the document is written unchanged.
        /// </summary>
        public void SaveAs(string outputPath, bool linearized)
        {
            File.Copy(path, outputPath, true);
        }

        public void Dispose()
        {
        }
    }
}
