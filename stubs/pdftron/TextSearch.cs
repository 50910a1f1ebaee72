// Stand-in for PDFTron's text search and text extraction (pdftron.PDF.TextSearch, Highlights,
// TextExtractor): the words and their boxes come from PdfPig; a page's text is its words joined by
// spaces and its lines by line breaks, and a match is boxed per line from its first to its last
// character, as high as the words it touches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace pdftron.PDF
{
    public class TextSearch : IDisposable
    {
        [Flags]
        public enum Mode
        {
            e_reg_expression = 1,
            e_case_sensitive = 2,
            e_whole_word = 4,
            e_search_up = 8,
            e_page_stop = 16,
            e_highlight = 32,
            e_ambient_string = 64
        }

        public enum ResultCode
        {
            e_done,
            e_page,
            e_found
        }

        private byte[] pdf;
        private Regex regex;
        private int mode;
        private int current;
        private int last;
        private Queue<Match> found;

        private class Match
        {
            internal string Text;
            internal string Ambient;
            internal double[] Quads;
        }

        public bool Begin(PDFDoc doc, string pattern, int mode, int startPage, int endPage)
        {
            this.mode = mode;
            pdf = doc.UprightBytes();
            current = Math.Max(startPage, 1);
            last = endPage < 1 || endPage > doc.GetPageCount() ? doc.GetPageCount() : endPage;
            // Here e_search_up is ignored and pages always run from first to last, whereas
            // PDFTron's TextSearch can search backwards.
            string expression = (mode & (int)Mode.e_reg_expression) != 0 ? pattern : Regex.Escape(pattern);
            if ((mode & (int)Mode.e_whole_word) != 0)
            {
                expression = @"\b(?:" + expression + @")\b";
            }
            regex = new Regex(expression, (mode & (int)Mode.e_case_sensitive) != 0 ? RegexOptions.None : RegexOptions.IgnoreCase);
            found = null;
            return true;
        }

        /// <summary>
        /// Gives the next match, or with e_page_stop the end of a page, or e_done past the last page.
        /// </summary>
        public ResultCode Run(ref int page, ref string result_str, ref string ambient_str, Highlights hlts)
        {
            while (current <= last)
            {
                if (found == null)
                {
                    found = new Queue<Match>(Find(current));
                }
                if (found.Count > 0)
                {
                    Match match = found.Dequeue();
                    page = current;
                    result_str = match.Text;
                    // The ambient text here is each touched line in full, and it is filled even
                    // without e_ambient_string, which PDFTron requires before it gives ambient
                    // text.
                    ambient_str = match.Ambient;
                    // Boxes are added whenever a Highlights object is passed, whether or not
                    // e_highlight is set; PDFTron fills them only with that flag.
                    hlts?.Add(current, match.Quads);
                    return ResultCode.e_found;
                }
                found = null;
                page = current++;
                if ((mode & (int)Mode.e_page_stop) != 0)
                {
                    return ResultCode.e_page;
                }
            }
            return ResultCode.e_done;
        }

        private IEnumerable<Match> Find(int pageNumber)
        {
            List<List<TextWord>> lines = PageText.Lines(pdf, pageNumber);
            var text = new StringBuilder();
            var spans = new List<(int start, int end, int line, TextWord word)>();
            for (int l = 0; l < lines.Count; l++)
            {
                if (l > 0) text.Append('\n');
                for (int w = 0; w < lines[l].Count; w++)
                {
                    if (w > 0) text.Append(' ');
                    spans.Add((text.Length, text.Length + lines[l][w].Text.Length, l, lines[l][w]));
                    text.Append(lines[l][w].Text);
                }
            }
            foreach (System.Text.RegularExpressions.Match m in regex.Matches(text.ToString()))
            {
                if (m.Length == 0) continue;
                var touched = spans.Where(s => s.start < m.Index + m.Length && s.end > m.Index).ToList();
                var quads = new List<double>();
                foreach (var line in touched.GroupBy(s => s.line))
                {
                    var characters = line.SelectMany(s => s.word.Characters.Skip(Math.Max(m.Index - s.start, 0)).Take(Math.Min(m.Index + m.Length, s.end) - Math.Max(m.Index, s.start))).ToList();
                    double left = characters.Min(c => c.x1), right = characters.Max(c => c.x2);
                    double bottom = line.Min(s => s.word.Box.y1), top = line.Max(s => s.word.Box.y2);
                    quads.AddRange(new[] { left, bottom, right, bottom, right, top, left, top });
                }
                string ambient = string.Join(" ", touched.Select(s => s.line).Distinct().Select(l => string.Join(" ", lines[l].Select(w => w.Text))));
                yield return new Match { Text = m.Value, Ambient = ambient, Quads = quads.ToArray() };
            }
        }

        public void Dispose()
        {
            pdf = null;
        }
    }

    /// <summary>
    /// The boxes of one match: one quad of four corners per line, on its page.
    /// </summary>
    public class Highlights
    {
        private readonly List<(int page, double[] quads)> entries = new List<(int, double[])>();
        private int index;

        internal void Add(int page, double[] quads)
        {
            entries.Add((page, quads));
        }

        public void Begin(PDFDoc doc)
        {
            index = 0;
        }

        public bool HasNext() => index < entries.Count;

        public void Next() => index++;

        public int GetCurrentPageNumber() => entries[index].page;

        public double[] GetCurrentQuads() => entries[index].quads;
    }

    public class TextExtractor
    {
        private List<List<TextWord>> lines = new List<List<TextWord>>();

        public void Begin(Page page)
        {
            lines = page.GetIndex() > 0 ? PageText.Lines(page.Owner.UprightBytes(), page.GetIndex()) : new List<List<TextWord>>();
        }

        public Line GetFirstLine() => new Line(lines, 0);

        public class Line
        {
            private readonly List<List<TextWord>> lines;
            private readonly int index;

            internal Line(List<List<TextWord>> lines, int index)
            {
                this.lines = lines;
                this.index = index;
            }

            public bool IsValid() => index < lines.Count;

            public Line GetNextLine() => new Line(lines, index + 1);

            public TextExtractor.Word GetFirstWord() => new TextExtractor.Word(lines[index], 0);
        }

        public class Word
        {
            private readonly List<TextWord> words;
            private readonly int index;

            internal Word(List<TextWord> words, int index)
            {
                this.words = words;
                this.index = index;
            }

            public bool IsValid() => index < words.Count;

            public Word GetNextWord() => new Word(words, index + 1);

            public Rect GetBBox()
            {
                Rect box = words[index].Box;
                return new Rect(box.x1, box.y1, box.x2, box.y2);
            }
        }
    }
}
