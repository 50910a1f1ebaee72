using System.Windows.Controls;
using System.Windows.Media;

namespace RelativeBrushes
{
    public static class Props
    {
        /// <summary>
        /// Gives the image a copy of its drawing whose brushes are taken, in drawing order, from the
        /// collection; a drawing with more brushes than the collection keeps the rest.
        /// </summary>
        public static void SetBrushesToClonedImageSource(Image image, ImageSource source, BrushCollection brushes)
        {
            if (image == null || !(source is DrawingImage drawingImage) || brushes == null)
            {
                return;
            }
            DrawingImage clone = drawingImage.Clone();
            int index = 0;
            SetBrushes(clone.Drawing, brushes, ref index);
            image.Source = clone;
        }

        private static void SetBrushes(Drawing drawing, BrushCollection brushes, ref int index)
        {
            if (drawing is DrawingGroup group)
            {
                foreach (Drawing child in group.Children)
                {
                    SetBrushes(child, brushes, ref index);
                }
            }
            else if (drawing is GeometryDrawing geometry && geometry.Brush != null && index < brushes.Count)
            {
                geometry.Brush = brushes[index++];
            }
        }
    }
}
