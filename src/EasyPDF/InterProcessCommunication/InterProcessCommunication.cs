/*
 * Sends and reads messages between partner programs over WM_COPYDATA. A message object is
 * serialised to UTF-8 JSON, copied into unmanaged memory and sent with its message type in dwData.
 * The receiving window turns lParam into a CopyDataStruct, and TryParse checks the type and reads
 * the JSON back. The sender frees the memory once its send call returns, so a receiver has to copy
 * the data while it handles the message. Helpers finds partner windows by title and class or by
 * process name, and AreYouThereHandle pings one with a one-second timeout.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace EasyPDF.InterProcessCommunication
{
    /// <summary>
    /// Json.NET writes enums as numbers unless a converter is set, and none is set here, so each
    /// member's position is part of the message format that both programs must share.
    /// </summary>
    public enum IPCAction
    {
        File,
        Request,
        OpenFile,
        IsRunning,
        MinimizeWindow,
        MaximizeWindow,
        Full,
        CloseProgram,
        Ping,
        AskPushableEntity,
        SetAwaitingCreateSaveFile
    }

    /// <summary>
    /// Sent as a number, like IPCAction, so the members must keep their positions.
    /// </summary>
    public enum IPCFileAction
    {
        GetAll,
        Save,
        saveas,
        MergingCandidate,
        ReceiveNewSource,
        ReplaceInDMS,
        ChooseSingleFile,
        BritetroAskForFiles,
        Layer2Download
    }

    /// <summary>
    /// The message types, in the low 16 bits of dwData: the main window and its viewer, and the
    /// legal binder window.
    /// </summary>
    public enum InterProcessCommunicationType
    {
        Main = 7,
        BinderWindow = 8
    }

    public enum IPCProgramCloseStatus
    {
        READY = 1
    }

    public enum IPCProgramPushEntities
    {
        Binder = 1
    }

    public static class Win32
    {
        public const int WM_COPYDATA = 0x004A;
    }

    public class InterProcessCommunicationFileObject
    {
        public string FileDescription { get; set; }
        public string FullFilePath { get; set; }
        public int Identifier { get; set; }
    }

    /// <summary>
    /// A message to or from a partner program, carried as UTF-8 JSON in a WM_COPYDATA message.
    /// </summary>
    public class InterProcessCommunicationObject
    {
        public IPCAction Action { get; set; }
        public IPCFileAction FileAction { get; set; }
        /// <summary>
        /// The sender's window; the send methods also pass it as the message's wParam.
        /// </summary>
        public IntPtr SendersHandle { get; set; }
        public string VersionNumber { get; set; }
        /// <summary>
        /// Reference and Files start empty, so a message built in code, or read from JSON that
        /// omits them, has no null there.
        /// </summary>
        public string Reference { get; set; } = "";
        public List<InterProcessCommunicationFileObject> Files { get; set; } = new List<InterProcessCommunicationFileObject>();

        /// <summary>
        /// Reads the message; false for another message type or a payload that is not a message.
        /// </summary>
        public static bool TryParse(CopyDataMessage.CopyDataStruct cds, out InterProcessCommunicationObject ipcObject)
        {
            ipcObject = null;
            // Only the low 16 bits of dwData, sign-extended, name the type: 0x00010007 gives 7,
            // which is Main, while 0x8007 gives -32761 and is rejected. A null pointer or an empty
            // payload is rejected before anything is copied.
            if (!Enum.IsDefined(typeof(InterProcessCommunicationType), (int)(short)cds.DwData) || cds.lpData == IntPtr.Zero || cds.cbData <= 0)
            {
                return false;
            }
            try
            {
                var bytes = new byte[cds.cbData];
                // The bytes are copied out at once because the sender frees them when its send
                // returns.
                Marshal.Copy(cds.lpData, bytes, 0, cds.cbData);
                ipcObject = JsonConvert.DeserializeObject<InterProcessCommunicationObject>(Encoding.UTF8.GetString(bytes));
                // The JSON text null deserialises to null, so it also gives false.
                return ipcObject != null;
            }
            catch (JsonException)
            {
                // Only JSON errors are caught; any other exception reaches the caller.
                return false;
            }
        }
    }

    public static class CopyDataMessage
    {
        public const int WM_COPYDATA = Win32.WM_COPYDATA;

        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;

            /// <summary>
            /// dwData is pointer-sized; the cast through long keeps its low 32 bits in both 32-bit
            /// and 64-bit processes.
            /// </summary>
            public int DwData => (int)(long)dwData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam, int flags, int timeout, out IntPtr result);

        private const int SMTO_ABORTIFHUNG = 2;

        /// <summary>
        /// Copies only the struct that lParam points to; lpData still points into memory that the
        /// sender owns.
        /// </summary>
        public static CopyDataStruct LParamToCopyDataStruct(IntPtr lParam) => Marshal.PtrToStructure<CopyDataStruct>(lParam);

        /// <summary>
        /// The message as a struct over unmanaged memory, which Free releases.
        /// </summary>
        internal static CopyDataStruct ToCopyDataStruct(InterProcessCommunicationObject obj, InterProcessCommunicationType type)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
            IntPtr data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            // The receiver reads only the low 16 bits of dwData, so the type values must fit
            // there.
            return new CopyDataStruct { dwData = (IntPtr)(int)type, cbData = bytes.Length, lpData = data };
        }

        internal static void Free(CopyDataStruct cds) => Marshal.FreeHGlobal(cds.lpData);

        /// <summary>
        /// Sends the message and returns the partner's answer; zero when it was not handled.
        /// </summary>
        public static IntPtr SendMessage(IntPtr target, InterProcessCommunicationObject obj, InterProcessCommunicationType type = InterProcessCommunicationType.Main)
        {
            CopyDataStruct cds = ToCopyDataStruct(obj, type);
            try
            {
                // The Win32 SendMessage blocks until the target's window procedure has returned,
                // so the payload can be freed right after. Its return value is the partner's
                // answer.
                return SendMessage(target, WM_COPYDATA, obj.SendersHandle, ref cds);
            }
            finally
            {
                Free(cds);
            }
        }

        /// <summary>
        /// As SendMessage, but gives up after the timeout in milliseconds and then returns zero.
        /// </summary>
        public static IntPtr SendMessageTimeout(IntPtr target, InterProcessCommunicationObject obj, int timeoutMs)
        {
            CopyDataStruct cds = ToCopyDataStruct(obj, InterProcessCommunicationType.Main);
            try
            {
                // A zero from the call means a timeout or a failure, and result is then ignored;
                // otherwise the partner's answer is returned. SMTO_ABORTIFHUNG returns at once
                // when the target window is seen as hung.
                return SendMessageTimeout(target, WM_COPYDATA, obj.SendersHandle, ref cds, SMTO_ABORTIFHUNG, timeoutMs, out IntPtr result) == IntPtr.Zero ? IntPtr.Zero : result;
            }
            finally
            {
                Free(cds);
            }
        }

        /// <summary>
        /// Asks the window whether it is a running partner; true when it answers.
        /// </summary>
        public static bool AreYouThereHandle(IntPtr target, IntPtr ownHandle, string version)
        {
            var ping = new InterProcessCommunicationObject { Action = IPCAction.IsRunning, SendersHandle = ownHandle, VersionNumber = version };
            // A zero handle is never sent to. An answer of zero, including a timeout, counts as
            // not there.
            return target != IntPtr.Zero && SendMessageTimeout(target, ping, 1000) != IntPtr.Zero;
        }
    }

    public static class Helpers
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int count);

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        /// <summary>
        /// The first window whose title contains titlePart and whose class contains classPart
        /// (any class for ""), both ignoring case.
        /// </summary>
        public static IntPtr GetHandle(string titlePart, string classPart)
        {
            IntPtr found = IntPtr.Zero;
            // EnumWindows visits only top-level windows. Returning false from the callback stops
            // it at the first match, and found stays zero when nothing matches. An empty part
            // matches every window, since IndexOf of an empty string is 0.
            EnumWindows((hWnd, lParam) =>
            {
                var className = new StringBuilder(256);
                GetClassName(hWnd, className, className.Capacity);
                if (GetWindowTitle(hWnd).IndexOf(titlePart, StringComparison.OrdinalIgnoreCase) >= 0
                    && className.ToString().IndexOf(classPart, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public static IntPtr HandleFromProcess(string processName)
        {
            // Processes without a main window have a zero MainWindowHandle and are skipped, and
            // the result is zero when no process fits. The name is given without the .exe
            // extension.
            return Process.GetProcessesByName(processName).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
        }

        public static string GetWindowTitle(IntPtr hWnd)
        {
            var title = new StringBuilder(512);
            GetWindowText(hWnd, title, title.Capacity);
            return title.ToString();
        }

        public static string GetProcessNameByWindowHandle(IntPtr hWnd)
        {
            try
            {
                GetWindowThreadProcessId(hWnd, out int processId);
                return Process.GetProcessById(processId).ProcessName;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has the id, for example
                // one that has exited.
                return null;
            }
        }
    }
}
