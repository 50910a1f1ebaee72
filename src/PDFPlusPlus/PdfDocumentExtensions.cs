/*
 * Draws a bitmap onto a Syncfusion PDF page, picked by zero-based index, stretched to the given
 * size from the top-left corner. Height comes before width in the parameters.
 */
using System.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace PDFPlusPlus
{
    public static class PdfDocumentExtensions
    {
        public static void DrawImageOntoPage(this PdfDocument document, int pagenum, Bitmap bitmap, float height, float width)
        {
            PdfBitmap image = new PdfBitmap(bitmap);
            document.Pages[pagenum].Graphics.DrawImage(image, new PointF(0f, 0f), new SizeF(width, height));
        }
    }
}
