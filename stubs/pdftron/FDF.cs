// Stand-in for PDFTron's annotation exchange (pdftron.FDF): a document's annotations extracted,
// written and read as XFDF, and merged into a document.
using pdftron.PDF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace pdftron.FDF
{
    public class FDFDoc : IDisposable
    {
        private static readonly XNamespace Xfdf = "http://ns.adobe.com/xfdf/";

        /// <summary>
        /// The annotations with the page each is on, from 1.
        /// </summary>
        public List<(int page, Annot annot)> Annots { get; } = new List<(int, Annot)>();

        internal static FDFDoc Extract(PDFDoc doc)
        {
            var fdf = new FDFDoc();
            for (int number = 1; number <= doc.GetPageCount(); number++)
            {
                Page page = doc.GetPage(number);
                for (int i = 0; i < page.GetNumAnnots(); i++)
                {
                    fdf.Annots.Add((number, page.GetAnnot(i)));
                }
            }
            return fdf;
        }

        private static string Numbers(IEnumerable<double> values) => string.Join(",", values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));

        private static double[] Numbers(string text) => text?.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// A colour as XFDF writes it: "#RRGGBB".
        /// </summary>
        private static string Hex(double[] color)
        {
            ColorPt rgb = Annot.ToRGB(color);
            return "#" + string.Concat(Enumerable.Range(0, 3).Select(i => ((int)Math.Round(rgb.Get(i) * 255)).ToString("X2")));
        }

        private static double[] Hex(string text) => text == null ? null : Enumerable.Range(0, 3).Select(i => Convert.ToInt32(text.Substring(1 + 2 * i, 2), 16) / 255.0).ToArray();

        public void SaveAsXFDF(string path)
        {
            // Only these attributes and the custom data are written, fewer than PDFTron writes,
            // which also include, for example, the date and flags.
            var annots = Annots.Select(a => new XElement(Xfdf + a.annot.Subtype.ToLowerInvariant(),
                new XAttribute("page", a.page - 1),
                new XAttribute("name", a.annot.Id),
                new XAttribute("rect", Numbers(new[] { a.annot.Box.x1, a.annot.Box.y1, a.annot.Box.x2, a.annot.Box.y2 })),
                new XAttribute("opacity", a.annot.Opacity.ToString(CultureInfo.InvariantCulture)),
                a.annot.Color == null ? null : new XAttribute("color", Hex(a.annot.Color)),
                a.annot.Interior == null ? null : new XAttribute("interior-color", Hex(a.annot.Interior)),
                a.annot.QuadPoints == null ? null : new XAttribute("coords", Numbers(a.annot.QuadPoints)),
                a.annot.OverlayText == null ? null : new XAttribute("overlay-text", a.annot.OverlayText),
                a.annot.CustomData.Select(d => new XElement(Xfdf + "data", new XAttribute("key", d.Key), d.Value))));
            new XDocument(new XElement(Xfdf + "xfdf", new XElement(Xfdf + "annots", annots))).Save(path);
        }

        /// <summary>
        /// Only a file path is read here; PDFTron's CreateFromXFDF also accepts the XFDF itself as
        /// a string.
        /// </summary>
        public static FDFDoc CreateFromXFDF(string path)
        {
            var fdf = new FDFDoc();
            foreach (XElement element in XDocument.Load(path).Root.Element(Xfdf + "annots")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                double[] rect = Numbers((string)element.Attribute("rect"));
                var annot = new Annot
                {
                    Subtype = element.Name.LocalName == "redact" ? "Redact" : char.ToUpperInvariant(element.Name.LocalName[0]) + element.Name.LocalName.Substring(1),
                    Box = new Rect(rect[0], rect[1], rect[2], rect[3]),
                    Opacity = (double?)element.Attribute("opacity") ?? 1,
                    Color = Hex((string)element.Attribute("color")),
                    Interior = Hex((string)element.Attribute("interior-color")),
                    QuadPoints = Numbers((string)element.Attribute("coords")),
                    OverlayText = (string)element.Attribute("overlay-text")
                };
                foreach (XElement data in element.Elements(Xfdf + "data"))
                {
                    annot.CustomData[(string)data.Attribute("key")] = data.Value;
                }
                annot.RefreshAppearance();
                fdf.Annots.Add(((int)element.Attribute("page") + 1, annot));
            }
            return fdf;
        }

        public void Dispose()
        {
            Annots.Clear();
        }
    }
}
