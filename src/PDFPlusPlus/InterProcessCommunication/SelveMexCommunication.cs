using EasyPDF.InterProcessCommunication;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PDFPlusPlus.InterProcessCommunication
{
    using Helpers = EasyPDF.InterProcessCommunication.Helpers;

    /// <summary>
    /// Static holder of the discovered window handles for one partner application. All state is
    /// shared process-wide and unguarded.
    /// </summary>
    internal static class SelveMexCommunication
    {
        /// <summary>
        /// Handle of main window of SelveMex, if it's there while last verification. Otherwsie it's <see cref="IntPtr.Zero"/>
        /// </summary>
        public static IntPtr MainWindowHandle { get; private set; } = IntPtr.Zero;

        /// <summary>
        /// Handle of SelveMex we may recently recived ping.
        /// </summary>
        public static IntPtr LastReceiveHandle { get; set; } = IntPtr.Zero;

        /// <summary>
        /// Handle of SelveMex we last sent ping
        /// </summary>
        public static IntPtr LastSendHandle { get; set; } = IntPtr.Zero;

        /// <summary>
        /// Null until the first lookup, then restarted on each lookup, so window searches run at
        /// most about once per second.
        /// </summary>
        private static Stopwatch _lastpoll = null;
        /// <summary>
        /// To make event asynchronous and save it from any issue.
        /// </summary>
        public static event EventHandler OnAvailabilityUpdate;
        /// <summary>
        /// Last know version number
        /// </summary>
        public static string LastVersionNumber { get; set; } = null;

        /// <summary>
        /// We got data for availability. At this point, could be lastSendWindowHandle or not, but it must be lastReceiveHandle.
        /// </summary>
        public static void PingReceived(IntPtr pingHandle)
        {
            // A zero handle does not clear the last known sender. The availability event is still
            // raised.
            if (pingHandle != IntPtr.Zero)
            {
                LastReceiveHandle = pingHandle;
            }
            DataReceived();
        }
        public static void DataReceived()
        {
            // Handlers run later on the WPF dispatcher. This throws if Application.Current is
            // null.
            if (OnAvailabilityUpdate != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //Notify all handler about this
                    OnAvailabilityUpdate?.Invoke(null, null);
                }));
            }
        }
        /// <summary>
        /// Return whether the SelveMex is avaliable. If not found search. Compute overhead and run on a thread
        /// </summary>
        public static bool IsSelveMexAvailable()
        {
            return GetHandleToSelveMex() != IntPtr.Zero;
        }
        private static IntPtr GetHandleToSelveMex()
        {
            IntPtr active;
            // A pinged sender with a version string of three or more characters, for example
            // "0.1", is preferred over the searched main window.
            if (LastReceiveHandle != IntPtr.Zero && LastVersionNumber != null && LastVersionNumber.Length > 2) //This is perfect match. (i.e. at least 0.1)
            {
                active = LastReceiveHandle;
            }
            else
            {
                active = MainWindowHandle;
            }

            // Inside one second of the last lookup, the cached handle is returned unprobed and may
            // point to a closed window.
            if (_lastpoll == null || _lastpoll.ElapsedMilliseconds > 1000) //sometimes we may get repeated calls. and this is what we are trying to avoid later. or remove if thats needed.
            {

                if (_lastpoll != null)
                    _lastpoll.Restart();
                else
                {
                    _lastpoll = new Stopwatch();
                    _lastpoll.Start();
                }
                if (active == IntPtr.Zero || !CopyDataMessage.AreYouThereHandle(active, MainWindow.WindowHandle, EasyPDF.Configuration.Instance.CurrentUIVersion)) //Revalidate only if active was zero or it does not revalidated.
                {
                    //Window title always match.
                    active = Helpers.GetHandle("SelveMex", "windowsforms10.window.8.app");

                    if (active == IntPtr.Zero || !CopyDataMessage.AreYouThereHandle(active, MainWindow.WindowHandle, EasyPDF.Configuration.Instance.CurrentUIVersion))
                    {
                        // The handle found by process name is stored without being probed.
                        active = Helpers.HandleFromProcess("SelveMex");
                    }

                    //active could zero. that is fine. we will set active to the caller.
                    MainWindowHandle = active;
                }


            }
            return active;


        }
        /// <summary>
        /// Match the SelveMex wndhandle given.
        /// </summary>
        public static bool IsSelveMexHandle(IntPtr wndHandle)
        {

            if (wndHandle == IntPtr.Zero) return false;

            // Known handles match without a title query.
            if (wndHandle == MainWindowHandle || wndHandle == LastReceiveHandle) return true;


            var windowTitle = Helpers.GetWindowTitle(wndHandle);

            //we got SelveMex title, with subtitle some other.
            if (!string.IsNullOrEmpty(windowTitle) && windowTitle.ToLower().Contains("selvemex")) return true;

            //it does not match by title. its on some other system?
            var processName = Helpers.GetProcessNameByWindowHandle(wndHandle);


            if (!string.IsNullOrEmpty(processName) && processName.ToLower().Contains("selvemex"))
                return true;



            return false;



        }

        /// <summary>
        /// Send the given file be sent to SelveMex. If errors return false.
        /// </summary>
        public static bool SaveToSelveMex(string fullpath, string defaultName, string selveMexReference = "")
        {
            // The send goes to the handle that discovery finds, which may be one preferred from a
            // ping.
            var handleToSelveMex = GetHandleToSelveMex();
            if (handleToSelveMex != IntPtr.Zero)
            {
                if (defaultName == null)
                    defaultName = Path.GetFileName(fullpath);
                var handleOFEasyPDFCalc = MainWindow.WindowHandle;
                var obj = new InterProcessCommunicationObject();
                obj.Action = IPCAction.File;
                obj.FileAction = IPCFileAction.Save;
                obj.SendersHandle = handleOFEasyPDFCalc;
                obj.VersionNumber = EasyPDF.Configuration.Instance.CurrentUIVersion;
                obj.Reference = selveMexReference ?? "";
                var file = new InterProcessCommunicationFileObject();
                file.FileDescription = defaultName;
                file.FullFilePath = fullpath;
                file.Identifier = 0;
                obj.Files.Add(file);
                LastSendHandle = handleToSelveMex;
                // A zero result counts as failure. A non-zero result only means the message was
                // handled.
                return (CopyDataMessage.SendMessage(handleToSelveMex, obj) != IntPtr.Zero);

            }
            return false;
        }
        public static bool SaveToSelveMex(List<string> fullpaths, List<string> defaultNames, string selvemexReference = "")
        {
            // Names must pair one-to-one with paths. An empty or mismatched input sends nothing.
            if (fullpaths == null || fullpaths.Count == 0 || (defaultNames != null && defaultNames.Count != fullpaths.Count))
                return false;
            // Missing names default to file names, for example "C:\a\b.pdf" becomes "b.pdf".
            if (defaultNames == null)
            {
                defaultNames = new List<string>();
                for (int i = 0; i < fullpaths.Count; i++)
                {
                    defaultNames.Add(Path.GetFileName(fullpaths[i]));
                }
            }
            // This sends to the discovered handle and, unlike the single-file overload, leaves
            // LastSendHandle unchanged.
            var handle = GetHandleToSelveMex();
            if (handle != IntPtr.Zero)
            {
                var handleOFEasyPDFCalc = MainWindow.WindowHandle;
                var obj = new InterProcessCommunicationObject();
                obj.Action = IPCAction.File;
                obj.FileAction = IPCFileAction.Save;
                obj.SendersHandle = handleOFEasyPDFCalc;
                obj.VersionNumber = EasyPDF.Configuration.Instance.CurrentUIVersion;
                obj.Reference = selvemexReference ?? "";
                for (int i = 0; i < defaultNames.Count; i++)
                {
                    var file = new InterProcessCommunicationFileObject();
                    file.FileDescription = defaultNames[i];
                    file.FullFilePath = fullpaths[i];
                    file.Identifier = 0;
                    obj.Files.Add(file);
                }
                return (CopyDataMessage.SendMessage(handle, obj) != IntPtr.Zero);

            }
            return false;
        }
        /// <summary>
        /// Returns success. This does not send any confirmation or gaurantee what will happen in the SelveMex.
        /// Note that if you run in debug, the receiving target should make debug build, and release run must be made on release target SelveMex.
        /// </summary>
        public static bool AskSelveMexForFiles(IPCFileAction ipcFileAction = IPCFileAction.GetAll, string selvemexReference = "")
        {
            var handle = GetHandleToSelveMex();
            if (handle != IntPtr.Zero)
            {
                var handleOfEasyPDFCalc = MainWindow.WindowHandle;
                var obj = new InterProcessCommunicationObject();
                obj.Action = IPCAction.Request;
                obj.FileAction = ipcFileAction;
                obj.SendersHandle = handleOfEasyPDFCalc;
                obj.VersionNumber = EasyPDF.Configuration.Instance.CurrentUIVersion;
                obj.Reference = selvemexReference ?? "";
                // A timeout send bounds the wait on a hung target to 1000 ms.
                return (CopyDataMessage.SendMessageTimeout(handle, obj, 1000) != IntPtr.Zero);
            }
            return false;
        }
    }
}
