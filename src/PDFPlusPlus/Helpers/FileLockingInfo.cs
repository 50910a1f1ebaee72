/*
 * Asks the Windows Restart Manager which processes have a given file open. A session with a fresh
 * random key is started, the one path is registered, and RmGetList is called twice. The first
 * call, with no buffer, reports how many entries are needed, and the second fills an array of that
 * size. Each reported process id becomes a Process, skipping ids whose process has already exited.
 * Any failure yields an empty list rather than an exception, and the session is ended on every
 * path once it has started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PDFPlusPlus.Helpers
{
    /// <summary>
    /// Which processes hold a file open, asked of the Windows Restart Manager.
    /// </summary>
    internal static class FileLockingInfo
    {
        /// <summary>
        /// These layouts mirror the native Restart Manager structures field for field, so their
        /// order and widths must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            /// <summary>
            /// The fixed lengths match the native inline character arrays, so strings are
            /// marshalled in place rather than as pointers.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        private const int ERROR_MORE_DATA = 234;

        public static List<Process> GetProcessesLockingFile(string path)
        {
            var processes = new List<Process>();
            // A failed start has no session to end, so this returns before the try/finally.
            if (RmStartSession(out uint handle, 0, Guid.NewGuid().ToString()) != 0)
            {
                return processes;
            }
            try
            {
                uint needed, count = 0, reasons = 0;
                // The sizing call passes zero capacity and no buffer, and only ERROR_MORE_DATA
                // means some process holds the file. Any other result, including success when
                // nothing holds it, returns the empty list.
                if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0
                    || RmGetList(handle, out needed, ref count, null, ref reasons) != ERROR_MORE_DATA)
                {
                    return processes;
                }
                var infos = new RM_PROCESS_INFO[needed];
                // On input count is the buffer's capacity, and on output it is the number of
                // entries actually filled.
                count = needed;
                // If more processes opened the file since the sizing call, this returns
                // ERROR_MORE_DATA instead of 0, and the empty list is returned.
                if (RmGetList(handle, out needed, ref count, infos, ref reasons) == 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // The process has ended meanwhile.
                        }
                    }
                }
                return processes;
            }
            finally
            {
                // Runs after every return inside the try, so each started session is ended.
                RmEndSession(handle);
            }
        }
    }
}
