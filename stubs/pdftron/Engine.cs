// Stand-in for the PDFTron PDFNet SDK (pdftron.*), which no package registry serves: the types and
// members the program calls, doing their work with PDFsharp (documents, pages, annotations,
// drawing) and PdfPig (words and their boxes). This file holds the pieces they share.
using PdfSharp.Fonts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig.Content;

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
    /// The words of a page grouped into lines, top to bottom and left to right, as PdfPig reads them.
    /// </summary>
    internal static class PageText
    {
        internal static List<List<Word>> Lines(byte[] pdf, int pageNumber)
        {
            using (var document = UglyToad.PdfPig.PdfDocument.Open(pdf))
            {
                var lines = new List<List<Word>>();
                var words = document.GetPage(pageNumber).GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text));
                foreach (Word word in words.OrderByDescending(w => w.BoundingBox.Top).ThenBy(w => w.BoundingBox.Left))
                {
                    double middle = (word.BoundingBox.Top + word.BoundingBox.Bottom) / 2;
                    List<Word> line = lines.FirstOrDefault(l => Math.Abs(middle - (l[0].BoundingBox.Top + l[0].BoundingBox.Bottom) / 2) < Math.Max(l[0].BoundingBox.Height, 1) / 2);
                    if (line == null)
                    {
                        lines.Add(line = new List<Word>());
                    }
                    line.Add(word);
                }
                foreach (List<Word> line in lines)
                {
                    line.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
                }
                return lines;
            }
        }
    }
}
