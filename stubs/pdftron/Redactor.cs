// Stand-in for PDFTron's Redactor (pdftron.PDF.Redactor): each region is covered by a filled box in
// the overlay colour with its overlay text; the content beneath is not removed, which no served
// package can do.
using PdfSharp.Drawing;
using System.Collections;
using System.Linq;

namespace pdftron.PDF
{
    public static class Redactor
    {
        public class Redaction
        {
            internal readonly int Page;
            internal readonly Rect Box;
            internal readonly string Text;

            /// <summary>
            /// The negative flag is dropped here, and the box is always covered; PDFTron's Redactor
            /// uses it to redact everything outside the box instead.
            /// </summary>
            public Redaction(int page, Rect bbox, bool negative, string text)
            {
                Page = page;
                Box = bbox;
                Text = text;
            }
        }

        public enum Alignment
        {
            e_center
        }

        public class Appearance
        {
            public System.Drawing.Color RedactedContentColor;
            public System.Drawing.Color PositiveOverlayColor;
            public System.Drawing.Color TextColor;
            public bool RedactionOverlay;
            public bool UseOverlayText;
            public bool Border;
            public bool ShowRedactedContentRegions;
            public System.Drawing.Font TextFont;
            public Alignment VertTextAlignment;
            public Alignment HorizTextAlignment;
        }

        private static XColor ToXColor(System.Drawing.Color color) => XColor.FromArgb(color.A, color.R, color.G, color.B);

        /// <summary>
        /// Here extNegMode, pageCoordSys, RedactedContentColor, ShowRedactedContentRegions and both
        /// text alignments go unused, and overlay text is always centred; PDFTron's Redactor
        /// applies each of them.
        /// </summary>
        public static void Redact(PDFDoc doc, ArrayList redactions, Appearance app, bool extNegMode, bool pageCoordSys)
        {
            EngineFonts.Register();
            foreach (var onPage in redactions.Cast<Redaction>().GroupBy(r => r.Page))
            {
                Page page = doc.GetPage(onPage.Key);
                if (page == null) continue;
                using (XGraphics graphics = XGraphics.FromPdfPage(page.PdfPage, XGraphicsPdfPageOptions.Append))
                {
                    foreach (Redaction redaction in onPage)
                    {
                        // The box is in the page's own coordinates, which PDFsharp's graphics draw turned upside down.
                        Rect r = redaction.Box;
                        var box = new XRect(System.Math.Min(r.x1, r.x2), graphics.PageSize.Height - System.Math.Max(r.y1, r.y2), r.Width(), r.Height());
                        if (app.RedactionOverlay)
                        {
                            graphics.DrawRectangle(app.Border ? new XPen(XColors.Black) : null, new XSolidBrush(ToXColor(app.PositiveOverlayColor)), box);
                        }
                        if (app.UseOverlayText && !string.IsNullOrEmpty(redaction.Text))
                        {
                            var style = app.TextFont?.Bold == true ? XFontStyleEx.Bold : XFontStyleEx.Regular;
                            var font = new XFont(app.TextFont?.Name ?? "Arial", app.TextFont?.Size ?? 12, style);
                            graphics.DrawString(redaction.Text, font, new XSolidBrush(ToXColor(app.TextColor)), box, XStringFormats.Center);
                        }
                    }
                }
                doc.Changed();
            }
        }
    }
}
