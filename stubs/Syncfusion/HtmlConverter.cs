// Plain stand-in for Syncfusion's HTML converter (Syncfusion.HtmlConverter: HtmlToPdfConverter,
// WebKitConverterSettings, HtmlRenderingEngine; Syncfusion.Pdf.HtmlToPdf.SinglePageLayout), a WebKit
// renderer that no package registry serves: it writes the document's visible text, line by line, on
// A4 pages. Also Syncfusion.Data's ISortDirection.
using PdfSharp.Drawing;
using Syncfusion.Pdf;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Syncfusion.Pdf.HtmlToPdf
{
    public enum SinglePageLayout
    {
        None
    }
}

namespace Syncfusion.HtmlConverter
{
    public enum HtmlRenderingEngine
    {
        WebKit
    }

    public class WebKitConverterSettings
    {
        public bool DisableWebKitWarning { get; set; }
        public bool EnableOfflineMode { get; set; }
        public int AdditionalDelay { get; set; }
        public PdfPageOrientation Orientation { get; set; }
        public Syncfusion.Pdf.HtmlToPdf.SinglePageLayout SinglePageLayout { get; set; }
        public Size WebKitViewPort { get; set; }
        public PdfMargins Margin { get; } = new PdfMargins();
        public string WebKitPath { get; set; }
        public string TempPath { get; set; }
        public bool SplitTextLines { get; set; }
        public bool SplitImages { get; set; }
    }

    public class HtmlToPdfConverter
    {
        /// <summary>
        /// The engine argument is ignored, whereas the library uses it to choose its renderer.
        /// </summary>
        public HtmlToPdfConverter(HtmlRenderingEngine engine)
        {
        }

        public WebKitConverterSettings ConverterSettings { get; set; } = new WebKitConverterSettings();

        /// <summary>
        /// The visible text of the HTML file, without its scripts, styles and tags.
        /// </summary>
        internal static IEnumerable<string> VisibleLines(string html)
        {
            html = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<(br|/p|/div|/tr|/h\d|/li|/table)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "<[^>]*>", "");
            return WebUtility.HtmlDecode(html).Split('\n').Select(line => Regex.Replace(line, @"\s+", " ").Trim()).Where(line => line.Length > 0);
        }

        public PdfDocument Convert(string url)
        {
            pdftron.EngineFonts.Register();
            var document = new PdfDocument();
            document.PageSettings.Orientation = ConverterSettings.Orientation;
            // Only the left margin is read, and it is applied to all four sides; apart from
            // Orientation the settings have no effect, unlike the library, which applies them.
            document.PageSettings.Margins.All = ConverterSettings.Margin.Left;
            var font = new XFont("Arial", 10, XFontStyleEx.Regular);
            PdfPage page = null;
            XGraphics graphics = null;
            double y = 0;
            // The url is read as a local file path, so a web address fails here, whereas the
            // library loads web pages.
            foreach (string text in VisibleLines(File.ReadAllText(url)))
            {
                foreach (string line in Wrap(text, 95))
                {
                    if (page == null || y + font.GetHeight() > page.Size.Height - page.Settings.Margins.Bottom)
                    {
                        graphics?.Dispose();
                        page = document.Pages.Add();
                        graphics = XGraphics.FromPdfPage(page.Page, XGraphicsPdfPageOptions.Append);
                        y = page.Settings.Margins.Top;
                    }
                    graphics.DrawString(line, font, XBrushes.Black, page.Settings.Margins.Left, y, XStringFormats.TopLeft);
                    y += font.GetHeight();
                }
            }
            graphics?.Dispose();
            if (page == null)
            {
                document.Pages.Add();
            }
            return document;
        }

        private static IEnumerable<string> Wrap(string text, int width)
        {
            var line = "";
            foreach (string word in text.Split(' '))
            {
                if (line.Length > 0 && line.Length + word.Length + 1 > width)
                {
                    yield return line;
                    line = "";
                }
                line = line.Length == 0 ? word : line + " " + word;
            }
            yield return line;
        }
    }
}

namespace Syncfusion.Data
{
    public interface ISortDirection
    {
        System.ComponentModel.ListSortDirection SortDirection { get; set; }
    }
}
