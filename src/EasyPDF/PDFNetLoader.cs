namespace EasyPDF
{
    /// <summary>
    /// Loads and initialises the PDF engine for the whole program. The engine in use
    /// (stubs/pdftron) is managed code that needs no native library and no initialisation, so both
    /// steps have nothing to do.
    /// </summary>
    internal class PDFNetLoader
    {
        private static readonly PDFNetLoader instance = new PDFNetLoader();

        public static PDFNetLoader Instance() => instance;

        public void LoadAssembly()
        {
        }

        public void PDFNetInitialise()
        {
        }
    }
}
