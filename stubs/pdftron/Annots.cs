// Stand-in for PDFTron's annotations (pdftron.PDF.Annot, pdftron.PDF.Annots): an annotation keeps
// its values here and is written into the page's /Annots as a PDF annotation dictionary, with an
// appearance stream, when it is pushed onto a page.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace pdftron.PDF
{
    public class Annot
    {
        internal string Id = Guid.NewGuid().ToString("N");
        internal string Subtype;
        internal Rect Box = new Rect();
        internal double[] Color;
        internal double[] Interior;
        internal double Opacity = 1;
        internal string OverlayText;
        internal double[] QuadPoints;
        internal readonly Dictionary<string, string> CustomData = new Dictionary<string, string>();
        internal string Uri;
        internal int GoToPage;
        private PdfDictionary read;
        private bool withAppearance;

        public Annot()
        {
        }

        public Annot(Annot other)
        {
            // The fields are copied, while the colour arrays, QuadPoints and CustomData are
            // shared. So a later change to Opacity, Box or the type through one object does not
            // show through the other. In PDFTron, both objects wrap the same annotation.
            Id = other.Id;
            Subtype = other.Subtype;
            Box = other.Box;
            Color = other.Color;
            Interior = other.Interior;
            Opacity = other.Opacity;
            OverlayText = other.OverlayText;
            QuadPoints = other.QuadPoints;
            CustomData = other.CustomData;
            Uri = other.Uri;
            GoToPage = other.GoToPage;
            read = other.read;
            withAppearance = other.withAppearance;
        }

        public enum Type
        {
            e_Square,
            e_Highlight,
            e_Redact,
            e_Link,
            e_Unknown
        }

        public new Type GetType()
        {
            // Only these four subtypes are told apart here; Circle, Ink, Text and every other
            // subtype give e_Unknown. PDFTron has its own Type value for each standard subtype.
            switch (Subtype)
            {
                case "Square": return Type.e_Square;
                case "Highlight": return Type.e_Highlight;
                case "Redact": return Type.e_Redact;
                case "Link": return Type.e_Link;
                default: return Type.e_Unknown;
            }
        }

        public Rect GetRect() => new Rect(Box.x1, Box.y1, Box.x2, Box.y2);

        public bool IsValid() => Subtype != null;

        public string GetCustomData(string key) => CustomData.TryGetValue(key, out string value) ? value : "";

        public void SetCustomData(string key, string value)
        {
            CustomData[key] = value;
        }

        public void SetColor(ColorPt color)
        {
            Color = new[] { color.Get(0), color.Get(1), color.Get(2) };
        }

        public ColorPt GetColorAsRGB() => ToRGB(Color);

        /// <summary>
        /// The annotation is drawn from its colours when it is written onto the page.
        /// </summary>
        public void RefreshAppearance()
        {
            // This only sets a flag. Nothing is drawn until the annotation is written onto a page.
            // Whatever the subtype, the appearance is then just an interior fill and a one-point
            // border of the Rect. PDFTron rebuilds the appearance at once, in a form that fits the
            // annotation's type.
            withAppearance = true;
        }

        internal static ColorPt ToRGB(double[] c)
        {
            switch (c?.Length ?? 0)
            {
                case 1: return new ColorPt(c[0], c[0], c[0]);
                case 3: return new ColorPt(c[0], c[1], c[2]);
                case 4: return new ColorPt((1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3]));
                default: return new ColorPt();
            }
        }

        internal static ColorPt ToColorPt(double[] c)
        {
            return c == null ? new ColorPt() : new ColorPt(c.ElementAtOrDefault(0), c.ElementAtOrDefault(1), c.ElementAtOrDefault(2), c.ElementAtOrDefault(3));
        }

        private static PdfArray Numbers(PdfDocument doc, IEnumerable<double> values)
        {
            var array = new PdfArray(doc);
            foreach (double value in values)
            {
                array.Elements.Add(new PdfReal(value));
            }
            return array;
        }

        private static double[] Numbers(PdfArray array)
        {
            return array?.Elements.Select((_, i) => array.Elements.GetReal(i)).ToArray();
        }

        internal PdfDictionary ToDictionary(PdfDocument doc)
        {
            var dict = new PdfDictionary(doc);
            doc.Internals.AddObject(dict);
            dict.Elements["/Type"] = new PdfName("/Annot");
            dict.Elements["/Subtype"] = new PdfName("/" + Subtype);
            dict.Elements["/Rect"] = new PdfRectangle(new XPoint(Box.x1, Box.y1), new XPoint(Box.x2, Box.y2));
            dict.Elements["/NM"] = new PdfString(Id);
            if (Color != null) dict.Elements["/C"] = Numbers(doc, Color);
            if (Interior != null) dict.Elements["/IC"] = Numbers(doc, Interior);
            if (Opacity < 1) dict.Elements["/CA"] = new PdfReal(Opacity);
            if (OverlayText != null) dict.Elements["/OverlayText"] = new PdfString(OverlayText);
            if (QuadPoints != null) dict.Elements["/QuadPoints"] = Numbers(doc, QuadPoints);
            if (CustomData.Count > 0)
            {
                var data = new PdfDictionary(doc);
                foreach (var item in CustomData)
                {
                    data.Elements["/" + item.Key] = new PdfString(item.Value);
                }
                dict.Elements["/PDFPlusPlusData"] = data;
            }
            if (GoToPage > 0)
            {
                var destination = new PdfArray(doc);
                destination.Elements.Add(doc.Pages[GoToPage - 1].Reference);
                destination.Elements.Add(new PdfName("/Fit"));
                dict.Elements["/Dest"] = destination;
            }
            else if (Uri != null)
            {
                var action = new PdfDictionary(doc);
                action.Elements["/S"] = new PdfName("/URI");
                action.Elements["/URI"] = new PdfString(Uri);
                dict.Elements["/A"] = action;
            }
            if (withAppearance)
            {
                dict.Elements["/AP"] = Appearance(doc);
            }
            return dict;
        }

        private PdfDictionary Appearance(PdfDocument doc)
        {
            double w = Box.Width(), h = Box.Height();
            var content = new StringBuilder("/GS0 gs\n");
            if (Interior != null)
            {
                ColorPt fill = ToRGB(Interior);
                content.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} rg 0 0 {3} {4} re f\n", fill.Get(0), fill.Get(1), fill.Get(2), w, h);
            }
            if (Color != null)
            {
                ColorPt stroke = ToRGB(Color);
                content.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} RG 1 w 0.5 0.5 {3} {4} re S\n", stroke.Get(0), stroke.Get(1), stroke.Get(2), Math.Max(w - 1, 0), Math.Max(h - 1, 0));
            }
            var state = new PdfDictionary(doc);
            state.Elements["/CA"] = new PdfReal(Opacity);
            state.Elements["/ca"] = new PdfReal(Opacity);
            var states = new PdfDictionary(doc);
            states.Elements["/GS0"] = state;
            var resources = new PdfDictionary(doc);
            resources.Elements["/ExtGState"] = states;

            var form = new PdfDictionary(doc);
            doc.Internals.AddObject(form);
            form.Elements["/Type"] = new PdfName("/XObject");
            form.Elements["/Subtype"] = new PdfName("/Form");
            form.Elements["/BBox"] = new PdfRectangle(new XPoint(0, 0), new XPoint(w, h));
            form.Elements["/Resources"] = resources;
            form.CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
            var ap = new PdfDictionary(doc);
            ap.Elements["/N"] = form.Reference;
            return ap;
        }

        internal static Annot FromDictionary(PDFDoc owner, PdfDictionary dict)
        {
            var annot = new Annot { read = dict, Subtype = dict.Elements.GetName("/Subtype").TrimStart('/') };
            if (!dict.Elements.ContainsKey("/NM"))
            {
                dict.Elements["/NM"] = new PdfString(annot.Id);
            }
            annot.Id = dict.Elements.GetString("/NM");
            PdfRectangle r = dict.Elements.GetRectangle("/Rect");
            annot.Box = new Rect(Math.Min(r.X1, r.X2), Math.Min(r.Y1, r.Y2), Math.Max(r.X1, r.X2), Math.Max(r.Y1, r.Y2));
            annot.Color = Numbers(dict.Elements.GetArray("/C"));
            annot.Interior = Numbers(dict.Elements.GetArray("/IC"));
            annot.QuadPoints = Numbers(dict.Elements.GetArray("/QuadPoints"));
            annot.Opacity = dict.Elements.ContainsKey("/CA") ? dict.Elements.GetReal("/CA") : 1;
            annot.OverlayText = dict.Elements.ContainsKey("/OverlayText") ? dict.Elements.GetString("/OverlayText") : null;
            PdfDictionary action = dict.Elements.GetDictionary("/A");
            annot.Uri = action?.Elements.GetName("/S") == "/URI" ? action.Elements.GetString("/URI") : null;
            PdfDictionary data = dict.Elements.GetDictionary("/PDFPlusPlusData");
            foreach (string key in data?.Elements.Keys ?? Enumerable.Empty<string>())
            {
                annot.CustomData[key.TrimStart('/')] = data.Elements.GetString(key);
            }
            return annot;
        }

        /// <summary>
        /// Draws the annotation's appearance into the page content, as flattening does.
        /// </summary>
        internal void DrawInto(Page page)
        {
            PdfReference appearance = read?.Elements.GetDictionary("/AP")?.Elements["/N"] as PdfReference;
            if (!(appearance?.Value is PdfDictionary form) || form.Stream == null)
            {
                return;
            }
            PdfPage pdfPage = page.PdfPage;
            PdfDictionary resources = pdfPage.Elements.GetDictionary("/Resources") ?? new PdfDictionary(pdfPage.Owner);
            pdfPage.Elements["/Resources"] = resources;
            PdfDictionary xobjects = resources.Elements.GetDictionary("/XObject") ?? new PdfDictionary(pdfPage.Owner);
            resources.Elements["/XObject"] = xobjects;
            string name = "/Flat" + Id;
            xobjects.Elements[name] = appearance;
            string content = string.Format(CultureInfo.InvariantCulture, "\nq 1 0 0 1 {0} {1} cm {2} Do Q\n", Box.x1, Box.y1, name);
            pdfPage.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content));
        }
    }
}

namespace pdftron.PDF.Annots
{
    /// <summary>
    /// The annotations with an interior colour and an opacity.
    /// </summary>
    public class Markup : Annot
    {
        public Markup()
        {
        }

        public Markup(Annot annot) : base(annot)
        {
        }

        public void SetInteriorColor(ColorPt color, int compNum)
        {
            // PDFTron's SetInteriorColor accepts a compNum of 0, 1, 3 or 4. This stub stores
            // exactly the first compNum channels of the colour.
            Interior = Enumerable.Range(0, compNum).Select(color.Get).ToArray();
        }

        public ColorPt GetInteriorColor() => ToColorPt(Interior);

        public int GetInteriorColorCompNum() => Interior?.Length ?? 0;

        public void SetOpacity(double opacity)
        {
            Opacity = opacity;
        }

        internal static T Create<T>(Rect rect, string subtype) where T : Markup, new()
        {
            return new T { Subtype = subtype, Box = new Rect(Math.Min(rect.x1, rect.x2), Math.Min(rect.y1, rect.y2), Math.Max(rect.x1, rect.x2), Math.Max(rect.y1, rect.y2)) };
        }
    }

    public class Square : Markup
    {
        public Square()
        {
        }

        public Square(Annot annot) : base(annot)
        {
        }

        public static Square Create(PDFDoc doc, Rect rect) => Create<Square>(rect, "Square");
    }

    public class Redaction : Markup
    {
        public Redaction()
        {
        }

        public Redaction(Annot annot) : base(annot)
        {
        }

        public static Redaction Create(PDFDoc doc, Rect rect) => Create<Redaction>(rect, "Redact");

        public void SetOverlayText(string text)
        {
            OverlayText = text;
        }
    }

    public class Link : Annot
    {
        public Link(Annot annot) : base(annot)
        {
        }

        /// <summary>
        /// The web address the link opens; null when it opens none.
        /// </summary>
        public string GetURI() => Uri;

        /// <summary>
        /// Makes the link go to the page instead; it takes effect when the link is pushed onto a page.
        /// </summary>
        public void SetDestination(Destination destination)
        {
            GoToPage = destination.GetPage().GetIndex();
            Uri = null;
        }
    }

    public class Highlight : Markup
    {
        public Highlight(Annot annot) : base(annot)
        {
        }

        public int GetQuadPointCount() => (QuadPoints?.Length ?? 0) / 8;

        /// <summary>
        /// The quad's corners in the order they are stored.
        /// </summary>
        public QuadPoint GetQuadPoint(int index)
        {
            double[] q = QuadPoints.Skip(index * 8).Take(8).ToArray();
            return new QuadPoint
            {
                p1 = new Point { x = q[0], y = q[1] },
                p2 = new Point { x = q[2], y = q[3] },
                p3 = new Point { x = q[4], y = q[5] },
                p4 = new Point { x = q[6], y = q[7] }
            };
        }
    }
}
