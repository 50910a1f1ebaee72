// Stand-in for Syncfusion's PDF library (Syncfusion.Pdf, Syncfusion.Pdf.Graphics), which no
// package registry serves without a licence, made with PDFsharp: PdfDocument with its sections and
// pages (PdfSection(Collection), PdfSectionPageCollection, PdfDocumentPageCollection, PdfPage),
// PdfPageSettings, PdfMargins, PdfViewerPreferences and the page enums; TextWord, TextLine and
// TextLines; PdfImage, PdfBitmap and PdfGraphics, which draws bitmaps onto pages.
using PdfSharp.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Sharp = PdfSharp.Pdf;

namespace Syncfusion.Pdf
{
    public enum PdfPageOrientation
    {
        Portrait,
        Landscape
    }

    public enum PdfPageLayout
    {
        SinglePage
    }

    public enum PdfPageRotateAngle
    {
        RotateAngle0,
        RotateAngle90,
        RotateAngle180,
        RotateAngle270
    }

    public class PdfMargins
    {
        public float Left = 40, Top = 40, Right = 40, Bottom = 40;

        public float All
        {
            set => Left = Top = Right = Bottom = value;
        }
    }

    public class PdfPageSettings
    {
        private SizeF size = new SizeF(595, 842);

        public PdfMargins Margins { get; private set; } = new PdfMargins();

        public SizeF Size
        {
            get => size;
            set => size = value;
        }

        /// <summary>
        /// Landscape makes the page wider than high, portrait higher than wide.
        /// </summary>
        public PdfPageOrientation Orientation
        {
            get => size.Width > size.Height ? PdfPageOrientation.Landscape : PdfPageOrientation.Portrait;
            set
            {
                if (value != Orientation)
                {
                    size = new SizeF(size.Height, size.Width);
                }
            }
        }

        internal PdfPageSettings Clone()
        {
            return new PdfPageSettings { size = size, Margins = new PdfMargins { Left = Margins.Left, Top = Margins.Top, Right = Margins.Right, Bottom = Margins.Bottom } };
        }
    }

    public class PdfViewerPreferences
    {
        public PdfPageLayout PageLayout { get; set; }
        public bool FitWindow { get; set; }
    }

    public class PdfPage
    {
        internal readonly Sharp.PdfPage Page;
        internal readonly PdfPageSettings Settings;

        internal PdfPage(Sharp.PdfPage page, PdfPageSettings settings)
        {
            Page = page;
            Settings = settings;
            page.Width = XUnit.FromPoint(settings.Size.Width);
            page.Height = XUnit.FromPoint(settings.Size.Height);
        }

        public SizeF Size => Settings.Size;

        public Graphics.PdfGraphics Graphics => new Graphics.PdfGraphics(this);
    }

    /// <summary>
    /// The pages of a section, which take the section's page settings.
    /// </summary>
    public class PdfSectionPageCollection
    {
        private readonly PdfSection section;

        internal PdfSectionPageCollection(PdfSection section)
        {
            this.section = section;
        }

        public PdfPage Add() => section.Document.AddPage(section.PageSettings.Clone());
    }

    public class PdfSection
    {
        internal readonly PdfDocument Document;

        internal PdfSection(PdfDocument document)
        {
            Document = document;
            PageSettings = document.PageSettings.Clone();
            Pages = new PdfSectionPageCollection(this);
        }

        public PdfPageSettings PageSettings { get; }
        public PdfSectionPageCollection Pages { get; }
    }

    public class PdfSectionCollection
    {
        private readonly PdfDocument document;
        private readonly List<PdfSection> sections = new List<PdfSection>();

        internal PdfSectionCollection(PdfDocument document)
        {
            this.document = document;
        }

        public int Count => sections.Count;

        public PdfSection this[int index] => sections[index];

        public PdfSection Add()
        {
            var section = new PdfSection(document);
            sections.Add(section);
            return section;
        }
    }

    /// <summary>
    /// The pages of the document; a page added here takes the document's page settings at that moment.
    /// </summary>
    public class PdfDocumentPageCollection
    {
        private readonly PdfDocument document;

        internal PdfDocumentPageCollection(PdfDocument document)
        {
            this.document = document;
        }

        public int Count => document.AllPages.Count;

        public PdfPage this[int index] => document.AllPages[index];

        public PdfPage Add() => document.AddPage(document.PageSettings.Clone());
    }

    public class PdfDocument : IDisposable
    {
        private readonly Sharp.PdfDocument document = new Sharp.PdfDocument();
        internal readonly List<PdfPage> AllPages = new List<PdfPage>();

        /// <summary>
        /// Has no effect in this stub, while the library uses it to switch on thread-safe
        /// processing.
        /// </summary>
        public static bool EnableThreadSafe { get; set; }

        public PdfDocument()
        {
            Sections = new PdfSectionCollection(this);
            Pages = new PdfDocumentPageCollection(this);
        }

        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();
        public PdfViewerPreferences ViewerPreferences { get; } = new PdfViewerPreferences();
        public PdfSectionCollection Sections { get; }
        public PdfDocumentPageCollection Pages { get; }

        internal PdfPage AddPage(PdfPageSettings settings)
        {
            var page = new PdfPage(document.AddPage(), settings);
            AllPages.Add(page);
            return page;
        }

        public void Save(string path)
        {
            document.ViewerPreferences.FitWindow = ViewerPreferences.FitWindow;
            if (ViewerPreferences.PageLayout == PdfPageLayout.SinglePage)
            {
                document.PageLayout = Sharp.PdfPageLayout.SinglePage;
            }
            document.Save(path);
        }

        /// <summary>
        /// The completely argument is ignored, and the document is closed the same way either way.
        /// </summary>
        public void Close(bool completely = false)
        {
            document.Close();
        }

        public void Dispose()
        {
            document.Dispose();
        }
    }

    public class TextWord
    {
        public string Text { get; set; }
        public RectangleF Bounds { get; set; }
    }

    public class TextLine
    {
        public List<TextWord> WordCollection { get; set; } = new List<TextWord>();
    }

    public class TextLines : List<TextLine>
    {
    }
}

namespace Syncfusion.Pdf.Graphics
{
    public abstract class PdfImage
    {
        internal abstract XImage ToXImage();
    }

    /// <summary>
    /// Draws within the page's margins, from their top-left corner, in points.
    /// </summary>
    public class PdfGraphics
    {
        private readonly PdfPage page;

        internal PdfGraphics(PdfPage page)
        {
            this.page = page;
        }

        public void DrawImage(PdfImage image, float x, float y, float width, float height)
        {
            using (XGraphics graphics = XGraphics.FromPdfPage(page.Page, XGraphicsPdfPageOptions.Append))
            using (XImage picture = image.ToXImage())
            {
                graphics.DrawImage(picture, page.Settings.Margins.Left + x, page.Settings.Margins.Top + y, width, height);
            }
        }

        public void DrawImage(PdfImage image, PointF point, SizeF size)
        {
            DrawImage(image, point.X, point.Y, size.Width, size.Height);
        }
    }

    public class PdfBitmap : PdfImage, IDisposable
    {
        private readonly Image image;
        private int activeFrame;

        public PdfBitmap(string path)
        {
            image = Image.FromFile(path);
        }

        public PdfBitmap(Image image)
        {
            this.image = image;
        }

        /// <summary>
        /// JPEG quality, 1 to 100; unset keeps the pixels as they are.
        /// </summary>
        public long Quality { get; set; }

        public int FrameCount => image.FrameDimensionsList.Length > 0 ? image.GetFrameCount(new FrameDimension(image.FrameDimensionsList[0])) : 1;

        public int ActiveFrame
        {
            get => activeFrame;
            set
            {
                activeFrame = value;
                image.SelectActiveFrame(new FrameDimension(image.FrameDimensionsList[0]), value);
            }
        }

        public int Width => image.Width;
        public int Height => image.Height;
        public SizeF PhysicalDimension => image.PhysicalDimension;

        internal override XImage ToXImage()
        {
            var stream = new MemoryStream();
            if (Quality > 0)
            {
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Quality);
                new Bitmap(image).Save(stream, codec, parameters);
            }
            else
            {
                new Bitmap(image).Save(stream, ImageFormat.Png);
            }
            stream.Position = 0;
            return XImage.FromStream(stream);
        }

        public void Draw(PdfPage page, RectangleF bounds)
        {
            page.Graphics.DrawImage(this, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }

        public void Dispose()
        {
            image.Dispose();
        }
    }
}
