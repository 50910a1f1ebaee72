// Stand-in for PDFTron's content elements (pdftron.PDF.ElementReader, ElementWriter, Element): the
// page content is read with PDFsharp's content parser; an element is a painting operator (text,
// path or XObject) with the state operators before it, and written elements are drawn over the
// target page as a form made of the source page with just those operators.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace pdftron.PDF
{
    public class Element
    {
        /// <summary>
        /// Only three kinds exist in this stub; PDFTron's Element.Type has many more, such as
        /// e_text_begin, e_form and e_shading.
        /// </summary>
        public enum Type
        {
            e_path,
            e_text,
            e_image
        }

        internal readonly Type Kind;
        internal readonly Page Source;
        internal readonly List<CObject> Operators;
        internal XMatrix Placement;
        internal int ImageWidth;

        internal Element(Type kind, Page source, List<CObject> operators)
        {
            Kind = kind;
            Source = source;
            Operators = operators;
        }

        public new Type GetType() => Kind;

        /// <summary>
        /// The image's width in pixels; 0 for other elements.
        /// </summary>
        public int GetImageWidth() => ImageWidth;

        /// <summary>
        /// The box an image is drawn in, on the page. Text is not measured here: for other
        /// elements the box stays as it is and false is returned.
        /// </summary>
        public bool GetBBox(Rect outRect)
        {
            // PDFTron's GetBBox also measures text and paths; this stub measures only images.
            if (Kind != Type.e_image)
            {
                return false;
            }
            XPoint[] corners = { new XPoint(0, 0), new XPoint(1, 0), new XPoint(0, 1), new XPoint(1, 1) };
            Placement.Transform(corners);
            outRect.x1 = corners.Min(c => c.X);
            outRect.y1 = corners.Min(c => c.Y);
            outRect.x2 = corners.Max(c => c.X);
            outRect.y2 = corners.Max(c => c.Y);
            return true;
        }
    }

    public class ElementReader : IDisposable
    {
        private static readonly HashSet<string> Text = new HashSet<string> { "Tj", "TJ", "'", "\"" };
        private static readonly HashSet<string> Paths = new HashSet<string> { "S", "s", "f", "F", "f*", "B", "B*", "b", "b*" };
        private readonly Queue<Element> elements = new Queue<Element>();

        public void Begin(Page page)
        {
            elements.Clear();
            var pending = new List<CObject>();
            Element last = null;
            var states = new Stack<XMatrix>();
            XMatrix ctm = XMatrix.Identity;
            foreach (CObject item in ContentReader.ReadContent(page.PdfPage))
            {
                var op = item as COperator;
                if (op?.Name == "q")
                {
                    states.Push(ctm);
                }
                else if (op?.Name == "Q" && states.Count > 0)
                {
                    ctm = states.Pop();
                }
                else if (op?.Name == "cm" && op.Operands.Count == 6)
                {
                    double[] m = op.Operands.Select(Number).ToArray();
                    ctm.Prepend(new XMatrix(m[0], m[1], m[2], m[3], m[4], m[5]));
                }
                // Any Do gives an e_image here, a form XObject too, whereas PDFTron's reader gives
                // e_form for forms.
                if (op?.Name == "Do")
                {
                    var image = page.PdfPage.Resources.Elements.GetDictionary("/XObject")?.Elements.GetDictionary((op.Operands[0] as CName)?.Name ?? "");
                    elements.Enqueue(new Element(Element.Type.e_image, page, new List<CObject> { op }) { Placement = ctm, ImageWidth = image?.Elements.GetInteger("/Width") ?? 0 });
                    continue;
                }
                pending.Add(item);
                if (op != null && (Text.Contains(op.Name) || Paths.Contains(op.Name)))
                {
                    elements.Enqueue(last = new Element(Text.Contains(op.Name) ? Element.Type.e_text : Element.Type.e_path, page, pending));
                    pending = new List<CObject>();
                }
            }
            last?.Operators.AddRange(pending);
        }

        private static double Number(CObject operand) => operand is CReal real ? real.Value : operand is CInteger integer ? integer.Value : 0;

        /// <summary>
        /// The next element, or null at the end.
        /// </summary>
        public Element Next() => elements.Count > 0 ? elements.Dequeue() : null;

        public void End() => elements.Clear();

        public void Dispose() => elements.Clear();
    }

    public class ElementWriter : IDisposable
    {
        /// <summary>
        /// Only e_overlay exists here; PDFTron also offers e_underlay and e_replacement.
        /// </summary>
        public enum WriteMode
        {
            e_overlay
        }

        private Page target;
        private readonly List<Element> written = new List<Element>();

        /// <summary>
        /// The mode and flateCompress are ignored in this stub; in PDFTron, flateCompress chooses
        /// whether the written content is Flate-compressed.
        /// </summary>
        public void Begin(Page page, WriteMode mode, bool flateCompress)
        {
            target = page;
            written.Clear();
        }

        public void WriteElement(Element element) => written.Add(element);

        public void End()
        {
            if (written.Count == 0)
            {
                return;
            }
            Page source = written[0].Source;
            var content = new CSequence();
            foreach (Element element in written)
            {
                foreach (CObject item in element.Operators)
                {
                    content.Add(item);
                }
            }
            using (var overlay = new PdfDocument())
            using (var stream = new MemoryStream())
            {
                PdfPage copy = overlay.AddPage(source.Owner.ImportCopy().Pages[source.GetIndex() - 1]);
                copy.Contents.ReplaceContent(content);
                overlay.Save(stream, false);
                stream.Position = 0;
                using (XPdfForm form = XPdfForm.FromStream(stream))
                using (XGraphics graphics = XGraphics.FromPdfPage(target.PdfPage, XGraphicsPdfPageOptions.Append))
                {
                    graphics.DrawImage(form, 0, 0, form.PointWidth, form.PointHeight);
                }
            }
            target.Owner.Changed();
            written.Clear();
        }

        public void Dispose() => written.Clear();
    }
}
