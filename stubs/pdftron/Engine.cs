// Stand-in for the PDFTron PDFNet SDK (pdftron.*), which no package registry serves: the types and
// members the program calls, doing their work with PDFsharp (documents, pages, annotations,
// drawing) and PdfPig (words and their boxes). This file holds the pieces they share.
using PdfSharp.Fonts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace pdftron
{
    /// <summary>
    /// Fonts for drawn text: the machine's DejaVu fonts, or Arial on Windows, whatever family is asked for.
    /// </summary>
    internal class EngineFonts : IFontResolver
    {
        private static readonly string[] Folders = { "/usr/share/fonts/truetype/dejavu", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts") };
        private static readonly object Sync = new object();

        internal static void Register()
        {
            lock (Sync)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new EngineFonts();
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(isBold ? "bold" : "regular");
        }

        public byte[] GetFont(string faceName)
        {
            string[] names = faceName == "bold" ? new[] { "DejaVuSans-Bold.ttf", "arialbd.ttf" } : new[] { "DejaVuSans.ttf", "arial.ttf" };
            string file = Folders.SelectMany(folder => names.Select(name => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
            if (file == null)
            {
                throw new FileNotFoundException("No font for drawn text: install fonts-dejavu-core.");
            }
            return File.ReadAllBytes(file);
        }
    }

    /// <summary>
    /// A word of a page, with its box and the box of each of its characters, in the page's own coordinates.
    /// </summary>
    internal class TextWord
    {
        internal string Text;
        internal pdftron.PDF.Rect Box;
        internal List<pdftron.PDF.Rect> Characters;
    }

    /// <summary>
    /// The words of a page grouped into lines, top to bottom and left to right, as PdfPig reads them
    /// from the document's upright copy (PDFDoc.UprightBytes). PdfPig counts from the crop box's
    /// corner, so its boxes are moved by that corner.
    /// </summary>
    internal static class PageText
    {
        internal static List<List<TextWord>> Lines(byte[] upright, int pageNumber)
        {
            using (var document = UglyToad.PdfPig.PdfDocument.Open(upright))
            {
                var page = document.GetPage(pageNumber);
                double left = page.CropBox.Bounds.Left, bottom = page.CropBox.Bounds.Bottom;
                pdftron.PDF.Rect Moved(UglyToad.PdfPig.Core.PdfRectangle box) => new pdftron.PDF.Rect(box.Left + left, box.Bottom + bottom, box.Right + left, box.Top + bottom);
                var lines = new List<List<TextWord>>();
                var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).Select(w => new TextWord
                {
                    Text = string.Concat(w.Letters.Select(l => l.Value)),
                    Box = Moved(w.BoundingBox),
                    Characters = w.Letters.SelectMany(l => l.Value.Select(c => Moved(l.GlyphRectangle))).ToList()
                });
                foreach (TextWord word in words.OrderByDescending(w => w.Box.y2).ThenBy(w => w.Box.x1))
                {
                    double middle = (word.Box.y2 + word.Box.y1) / 2;
                    List<TextWord> line = lines.FirstOrDefault(l => Math.Abs(middle - (l[0].Box.y2 + l[0].Box.y1) / 2) < Math.Max(l[0].Box.Height(), 1) / 2);
                    if (line == null)
                    {
                        lines.Add(line = new List<TextWord>());
                    }
                    line.Add(word);
                }
                foreach (List<TextWord> line in lines)
                {
                    line.Sort((a, b) => a.Box.x1.CompareTo(b.Box.x1));
                }
                return lines;
            }
        }
    }
}
