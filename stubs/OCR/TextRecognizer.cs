// Plain stand-in for an OCR engine, outside code that no served package provides: it recognises
// no text, so the file it is given keeps its pages as they are.
namespace OCR
{
    public class TextRecognizer
    {
        private readonly string language;

        public TextRecognizer(string language)
        {
            this.language = language;
        }

        /// <summary>
        /// Adds the recognised text of each page to the PDF file as a text layer; nothing is recognised.
        /// </summary>
        public void AddTextLayer(string pdfPath)
        {
        }
    }
}
