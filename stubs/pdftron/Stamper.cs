// Stand-in for PDFTron's Stamper, PageSet and PageLabel (pdftron.PDF): text stamped with PDFsharp, in
// the machine's fonts, onto pages as they are shown, and page labels.
using PdfSharp.Drawing;
using System;
using System.Linq;

namespace pdftron.PDF
{
    public class PageSet
    {
        internal readonly int First;
        internal readonly int Last;

        public PageSet(int onePage) : this(onePage, onePage)
        {
        }

        public PageSet(int rangeStart, int rangeEnd)
        {
            First = rangeStart;
            Last = rangeEnd;
        }
    }

    public class PageLabel
    {
        internal int Start { get; private set; }

        public enum Style
        {
            e_decimal
        }

        /// <summary>
        /// Only the starting number is kept; the style and prefix are dropped, whereas PDFTron's
        /// page label carries all three.
        /// </summary>
        public static PageLabel Create(PDFDoc doc, Style style, string prefix, int startAt) => new PageLabel { Start = startAt };
    }

    /// <summary>
    /// Stamps text of the given font size at a page edge, moved inwards by the position.
    /// </summary>
    public class Stamper
    {
        public enum SizeType
        {
            e_font_size
        }

        public enum HorizontalAlignment
        {
            e_horizontal_left,
            e_horizontal_center,
            e_horizontal_right
        }

        /// <summary>
        /// Only bottom and top exist here; PDFTron's Stamper also offers e_vertical_center.
        /// </summary>
        public enum VerticalAlignment
        {
            e_vertical_bottom,
            e_vertical_top
        }

        private readonly double fontSize;
        private HorizontalAlignment horizontal = HorizontalAlignment.e_horizontal_center;
        private VerticalAlignment vertical = VerticalAlignment.e_vertical_top;
        private double x;
        private double y;
        private XColor color = XColors.Black;

        public Stamper(SizeType sizeType, double a, double b)
        {
            fontSize = a;
        }

        public void SetAlignment(HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
        {
            horizontal = horizontalAlignment;
            vertical = verticalAlignment;
        }

        /// <summary>
        /// The distance, in points, from the edges the stamp is aligned to.
        /// </summary>
        public void SetPosition(double horizontalDistance, double verticalDistance)
        {
            x = horizontalDistance;
            y = verticalDistance;
        }

        public void SetFontColor(ColorPt fontColor)
        {
            color = XColor.FromArgb((int)(fontColor.Get(0) * 255), (int)(fontColor.Get(1) * 255), (int)(fontColor.Get(2) * 255));
        }

        /// <summary>
        /// Stamps the text, one line per "\n", each line aligned like the stamp.
        /// </summary>
        public void StampText(PDFDoc doc, string text, PageSet pages)
        {
            EngineFonts.Register();
            // The font is always bold Arial here, while PDFTron's Stamper takes its font from
            // SetFont.
            var font = new XFont("Arial", fontSize, XFontStyleEx.Bold);
            string[] lines = text.Split('\n');
            for (int number = pages.First; number <= pages.Last; number++)
            {
                Page page = doc.GetPage(number);
                if (page == null) continue;
                using (XGraphics graphics = page.ShownGraphics())
                {
                    double lineHeight = font.GetHeight();
                    double top = vertical == VerticalAlignment.e_vertical_top ? y : page.GetPageHeight() - y - lineHeight * lines.Length;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        double width = graphics.MeasureString(lines[i], font).Width;
                        double left = horizontal == HorizontalAlignment.e_horizontal_left ? x
                            : horizontal == HorizontalAlignment.e_horizontal_right ? page.GetPageWidth() - x - width
                            : (page.GetPageWidth() - width) / 2;
                        graphics.DrawString(lines[i], font, new XSolidBrush(color), new XRect(left, top + i * lineHeight, width, lineHeight), XStringFormats.TopLeft);
                    }
                }
            }
            doc.Changed();
        }
    }
}
