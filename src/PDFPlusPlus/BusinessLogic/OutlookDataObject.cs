/*
 * Wraps data dropped from Outlook so callers read attachments through the same GetData call as
 * other drop formats. Asking for "FileGroupDescriptor" parses the names from the Unicode
 * descriptor block. "FileContents" first parses those names only to learn the count, then fetches
 * each attachment's bytes by index through the COM IDataObject into a MemoryStream. The returned
 * streams hold copied bytes, not native handles.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace PDFPlusPlus.BusinessLogic
{
    /// <summary>
    /// Attachments dragged from Outlook: "FileGroupDescriptor" gives their file names and
    /// "FileContents" their contents, matched by index. Other formats come from the data as dropped.
    /// </summary>
    public class OutlookDataObject
    {
        private const int FileDescriptorSizeW = 592;
        private const int FileDescriptorNameOffset = 72;
        private readonly System.Windows.IDataObject data;

        public OutlookDataObject(System.Windows.IDataObject data)
        {
            this.data = data;
        }

        public object GetData(string format) => GetData(format, true);

        /// <summary>
        /// autoConvert only reaches the wrapped data for other formats; both attachment formats
        /// ignore it.
        /// </summary>
        public object GetData(string format, bool autoConvert)
        {
            switch (format)
            {
                case "FileGroupDescriptor":
                    return FileNames();
                case "FileContents":
                    return FileContents(FileNames().Length);
                default:
                    return data.GetData(format, autoConvert);
            }
        }

        /// <summary>
        /// The names in the FILEGROUPDESCRIPTORW: a count, then per file a descriptor with the name
        /// at a fixed offset.
        /// </summary>
        private string[] FileNames()
        {
            var stream = (MemoryStream)data.GetData("FileGroupDescriptorW");
            byte[] bytes = stream.ToArray();
            // The block opens with a 4-byte count, and the descriptors follow back to back, each
            // FileDescriptorSizeW bytes long.
            int count = BitConverter.ToInt32(bytes, 0);
            var names = new string[count];
            for (int i = 0; i < count; i++)
            {
                // For i = 1 the name starts at 4 + 592 + 72 = 668; the 520 bytes read as UTF-16
                // give 260 characters, which the next line cuts at the first null.
                string name = Encoding.Unicode.GetString(bytes, 4 + i * FileDescriptorSizeW + FileDescriptorNameOffset, 520);
                names[i] = name.Substring(0, name.IndexOf('\0') < 0 ? name.Length : name.IndexOf('\0'));
            }
            return names;
        }

        /// <summary>
        /// Each file's contents, asked for by its index through the COM data object.
        /// </summary>
        private MemoryStream[] FileContents(int count)
        {
            // The cast needs the dropped object to also expose the COM IDataObject interface, the
            // only way here to pass an index.
            var comData = (ComDataObject)data;
            var contents = new MemoryStream[count];
            for (int i = 0; i < count; i++)
            {
                // lindex selects the i-th attachment, and the tymed flags accept either a stream
                // or a global memory handle from the source.
                var format = new FORMATETC
                {
                    cfFormat = (short)DataFormats.GetDataFormat("FileContents").Id,
                    dwAspect = DVASPECT.DVASPECT_CONTENT,
                    lindex = i,
                    ptd = IntPtr.Zero,
                    tymed = TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL
                };
                comData.GetData(ref format, out STGMEDIUM medium);
                try
                {
                    // The medium's tymed says which kind the source returned, and that picks the
                    // matching reader.
                    contents[i] = medium.tymed == TYMED.TYMED_ISTREAM ? ReadStream((IStream)Marshal.GetObjectForIUnknown(medium.unionmember)) : ReadGlobal(medium.unionmember);
                }
                finally
                {
                    // Releasing in finally frees the medium even when reading throws; by then the
                    // bytes are already copied out.
                    ReleaseStgMedium(ref medium);
                }
            }
            return contents;
        }

        private static MemoryStream ReadStream(IStream stream)
        {
            // The length from Stat sizes the buffer, and one Read fills it.
            stream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, 1);
            var bytes = new byte[stat.cbSize];
            stream.Read(bytes, bytes.Length, IntPtr.Zero);
            return new MemoryStream(bytes);
        }

        private static MemoryStream ReadGlobal(IntPtr handle)
        {
            // GlobalLock gives a pointer to the handle's memory and GlobalSize its byte length;
            // the unlock in finally pairs with this lock even if the copy fails.
            IntPtr pointer = GlobalLock(handle);
            try
            {
                var bytes = new byte[(int)GlobalSize(handle)];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                return new MemoryStream(bytes);
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr handle);
    }
}
