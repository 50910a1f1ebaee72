using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace PDFPlusPlus.Helpers
{
    /// <summary>
    /// Console attachment and native DLL loading helpers
    /// <see cref="NativeMethods"/>
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal class NativeMethods
    {

        public static void AttachToConsole()
        {
            if (!_attached)
            {
                // -1 attaches to the parent process's console. The flag is set even when this
                // fails, so a failed attach is not retried.
                AttachConsole(-1);
            }
            _attached = true;
        }

        public static void DetachFromConsole()
        {
            if (_attached)
            {
                FreeConsole();
            }
            _attached = false;
        }

        public static void WriteToConsole(string message)
        {
            // Each message attaches and detaches again, so no console stays attached between
            // calls.
            AttachToConsole();
            Console.WriteLine(message);
            DetachFromConsole();
        }

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        private static extern bool FreeConsole();
        private static bool _attached;

        /// <summary>
        /// This attribute lets the catch below receive access violations raised while loading, so
        /// they are reported and false is returned instead of the process ending.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static bool LibraryAvailable(string fileName) {
            try {
                // Loading runs the library's initialization code. The handle is freed at once, so
                // true only means the file could be found and loaded.
                IntPtr hModule = LoadLibrary(fileName);
                if (hModule != IntPtr.Zero) FreeLibrary(hModule);
                return (hModule != IntPtr.Zero);
            } catch (Exception ex) {
                EasyPDF.CommunicationService.submitErrorReport(ex);
                return false;
            }
        }

        private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;

        /// <summary>
        /// Configures the DLL search path.
        /// <br/>Applications must call this function (with no parameters) at startup prior to creating any threads or calling LoadLibrary.
        /// <para/><see href="https://msdn.microsoft.com/ko-kr/library/windows/desktop/ms684175(v=vs.85).aspx"/>
        /// <para/><see href="https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-setdefaultdlldirectories"/>
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint DirectoryFlags);
        /// <summary>
        /// Adds a folder to the search path that LoadLibrary uses.
        /// LoadLibrary searches the default directory path and the added paths, in the order the paths were added.
        /// <para/><see href="https://msdn.microsoft.com/ko-kr/library/windows/desktop/ms684175(v=vs.85).aspx"/>
        /// <para/><see href="https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-adddlldirectory"/>
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AddDllDirectory(string NewDirectory);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [HandleProcessCorruptedStateExceptions]
        public static void SetDllLoadDirectories() {
            try {
                // With this flag LoadLibrary searches the application folder, System32 and folders
                // added with AddDllDirectory, but not the current directory or PATH. Call this
                // before AddDllSearchPath.
                SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
            } catch (Exception ex) {
                EasyPDF.CommunicationService.submitErrorReport(ex);
            }
        }

        /// <summary>
        /// Adds a directory to the search path used to locate DLLs for the application.
        /// https://docs.microsoft.com/ko-kr/windows/desktop/api/winbase/nf-winbase-adddlldirectory
        /// </summary>
        public static void AddDllSearchPath(string path) {
            try {
                // Missing folders are skipped and any failure is ignored. The returned cookie is
                // dropped, so an added folder stays on the search path.
                if (Directory.Exists(path)) AddDllDirectory(path);
            } catch (Exception) { }
        }
    }
}
