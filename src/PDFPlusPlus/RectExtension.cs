/*
 * Compares two pdftron Rects by exact equality of all four coordinates, with no tolerance for
 * rounding.
 */
using pdftron.PDF;

namespace PDFPlusPlus
{
    public static class RectExtension
    {
        public static bool IsEqual(this Rect orig, Rect otherRect)
        {
            return orig.x1 == otherRect.x1 && orig.x2 == otherRect.x2 && orig.y1 == otherRect.y1 && orig.y2 == otherRect.y2;
        }
    }
}
