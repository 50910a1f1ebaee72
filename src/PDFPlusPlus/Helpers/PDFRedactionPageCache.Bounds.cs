using Syncfusion.Pdf;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace PDFPlusPlus.Helpers
{
    internal partial class PDFRedactionPageCache
    {
        /// <summary>
        /// Maps a match in ExtractedText back to the words it covers, marks them, and registers one
        /// box per line (the union of its words) as a redaction of the matched term.
        /// </summary>
        private IEnumerable<RectangleF> FindBounds(Capture cap, PdfPageRotateAngle rotation, bool excludeByDefault, SearchResultGroups group)
        {
            var bounds = new List<RectangleF>();
            int position = 0;
            for (int line = 0; line < DetailedTextLines.Count; line++)
            {
                RectangleF? box = null;
                List<TextWord> words = DetailedTextLines[line].WordCollection;
                for (int word = 0; word < words.Count; word++)
                {
                    int start = position, end = position + words[word].Text.Length;
                    position = end + 1;
                    if (start < cap.Index + cap.Length && end > cap.Index)
                    {
                        WasItMarkedIWillMarkIt(line, word);
                        box = box == null ? words[word].Bounds : RectangleF.Union(box.Value, words[word].Bounds);
                    }
                }
                // Lines are joined by "\r\n", one character more than the space counted above.
                position++;
                if (box != null)
                {
                    RectangleF rect = rotation == PdfPageRotateAngle.RotateAngle0 ? box.Value : GetCorrectedBounds(box.Value, PageSize, rotation);
                    SetBoundForRedaction(cap.Value, rect, Color.Black, IsPdfiumExtracted, excludeByDefault, group);
                    bounds.Add(rect);
                }
            }
            return bounds;
        }
    }
}
