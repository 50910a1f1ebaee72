/*
 * A PDFfile subclass whose Dispose override only calls the base disposal.
 */
using EasyPDF;

namespace EasyBinder
{
    internal class BinderAttachment : PDFfile
    {
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
