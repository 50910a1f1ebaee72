using EasyPDF.InterProcessCommunication;
using PDFPlusPlus;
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
    /// shared process-wide and unguarded, so callers are expected to use it from one thread at a
    /// time.
    /// </summary>
    internal static class EasyPDFExampleCommunication
    {
        /// <summary>
        /// Handle of main window of EasyPDFExample, if it's there while last verification. Otherwsie it's <see cref="IntPtr.Zero"/>
        /// </summary>
        public static IntPtr MainWindowHandle { get; private set; } = IntPtr.Zero;

        /// <summary>
        /// Handle of EasyPDFExample we may recently recived ping.
        /// </summary>
        public static IntPtr LastReceiveHandle { get; set; } = IntPtr.Zero;

        /// <summary>
        /// Handle of EasyPDFExample we last sent ping
        /// </summary>
        public static IntPtr LastSendHandle { get; set; } = IntPtr.Zero;

        /// <summary>
        /// Throttle for window discovery. Null until the first lookup, then restarted each time a
        /// lookup runs, so searches happen at most about once per second.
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
            // Handlers run later on the WPF dispatcher, so this can be called from a message hook
            // without re-entering the UI. It throws if no WPF Application is running.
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
        /// Return whether the EasyPDFExample is avaliable. If not found search. Compute overhead and run on a thread
        /// </summary>
        public static bool IsEasyPDFExampleAvailable()
        {
            return GetHandleToEasyPDFExample() != IntPtr.Zero;
        }
        private static IntPtr GetHandleToEasyPDFExample()
        {
            IntPtr active;
            // A sender that has pinged us and reported a version string of at least three
            // characters, for example "0.1", is preferred over the searched main window.
            if (LastReceiveHandle != IntPtr.Zero && LastVersionNumber != null && LastVersionNumber.Length > 2) //This is perfect match. (i.e. at least 0.1)
            {
                active = LastReceiveHandle;
            }
            else
            {
                active = MainWindowHandle;
            }

            // Inside the one-second window the cached handle is returned without asking the window
            // whether it answers. It may therefore point to a window that has since closed.
            if (_lastpoll == null || _lastpoll.ElapsedMilliseconds > 1000) //sometimes we may get repeated calls. and this is what we are trying to avoid later. or remove if thats needed.
            {

                if (_lastpoll != null)
                    _lastpoll.Restart();
                else
                {
                    _lastpoll = new Stopwatch();
                    _lastpoll.Start();
                }
                // The cached handle is probed first. Searching by title and then by process name
                // runs only when that probe fails.
                if (active == IntPtr.Zero || !CopyDataMessage.AreYouThereHandle(active, MainWindow.WindowHandle, EasyPDF.Configuration.Instance.CurrentUIVersion)) //Revalidate only if active was zero or it does not revalidated.
                {
                    //Window title always match.
                    active = Helpers.GetHandle("EasyPDF example", "");

                    // The handle found by process name is stored without being probed.
                    if (active == IntPtr.Zero || !CopyDataMessage.AreYouThereHandle(active, MainWindow.WindowHandle, EasyPDF.Configuration.Instance.CurrentUIVersion))
                    {
                        active = Helpers.HandleFromProcess("EasyPDFExample");
                    }

                    //active could zero. that is fine. we will set active to the caller.
                    MainWindowHandle = active;
                }


            }
            // When the probe passes, this is the ping handle or the cached main window, and
            // MainWindowHandle is left unchanged.
            return active;


        }
        /// <summary>
        /// Match the EasyPDFExample wndhandle given.
        /// </summary>
        public static bool IsEasyPDFExampleHandle(IntPtr wndHandle)
        {

            // A zero handle never matches, even when the cached handles are also zero.
            if (wndHandle == IntPtr.Zero) return false;

            // Known handles match without any window query.
            if (wndHandle == MainWindowHandle || wndHandle == LastReceiveHandle) return true;


            // The title test is case-insensitive through ToLower, so "EasyPDF Example - doc"
            // matches.
            var windowTitle = Helpers.GetWindowTitle(wndHandle);

            //we got EasyPDFExample title, with subtitle some other.
            if (!string.IsNullOrEmpty(windowTitle) && windowTitle.ToLower().Contains("easypdf example")) return true;

            //it does not match by title. its on some other system?
            var processName = Helpers.GetProcessNameByWindowHandle(wndHandle);


            if (!string.IsNullOrEmpty(processName) && processName.ToLower().Contains("easypdfexample"))
                return true;



            return false;



        }

        /// <summary>
        /// Send the given file be sent to EasyPDFExample. If errors return false.
        /// </summary>
        public static bool SaveToEasyPDFExample(string fullpath, string defaultName, string EasyPDFExampleReference = "")
        {
            // The send goes to the handle that discovery finds, which may be one preferred from a
            // ping.
            var handleToEasyPDFExample = GetHandleToEasyPDFExample();
            if (handleToEasyPDFExample != IntPtr.Zero)
            {
                if (defaultName == null)
                    defaultName = Path.GetFileName(fullpath);
                var handleOFEasyPDFCalc = MainWindow.WindowHandle;
                var obj = new InterProcessCommunicationObject();
                obj.Action = IPCAction.File;
                obj.FileAction = IPCFileAction.Save;
                obj.SendersHandle = handleOFEasyPDFCalc;
                obj.VersionNumber = EasyPDF.Configuration.Instance.CurrentUIVersion;
                // A null reference is sent as an empty string so the message always carries a
                // value.
                obj.Reference = EasyPDFExampleReference ?? "";
                var file = new InterProcessCommunicationFileObject();
                file.FileDescription = defaultName;
                file.FullFilePath = fullpath;
                file.Identifier = 0;
                obj.Files.Add(file);
                LastSendHandle = handleToEasyPDFExample;
                // A zero return from the window counts as failure. A non-zero result says the
                // message was handled, not that the file was saved.
                return (CopyDataMessage.SendMessage(handleToEasyPDFExample, obj) != IntPtr.Zero);

            }
            return false;

        }
        public static bool SaveToEasyPDFExample(List<string> fullpaths, List<string> defaultNames, string EasyPDFExampleReference = "")
        {
            // Names must pair one-to-one with paths. A count mismatch or an empty path list sends
            // nothing.
            if (fullpaths == null || fullpaths.Count == 0 || (defaultNames != null && defaultNames.Count != fullpaths.Count))
                return false;
            // Without names, each file is labelled by its file name. For example, "C:\a\b.pdf"
            // becomes "b.pdf".
            if (defaultNames == null)
            {
                defaultNames = new List<string>();
                for (int i = 0; i < fullpaths.Count; i++)
                {
                    defaultNames.Add(Path.GetFileName(fullpaths[i]));
                }
            }
            // Unlike the single-file overload, this sends to the handle returned by discovery and
            // does not update LastSendHandle.
            var handle = GetHandleToEasyPDFExample();
            if (handle != IntPtr.Zero)
            {
                var handleOFEasyPDFCalc = MainWindow.WindowHandle;
                var obj = new InterProcessCommunicationObject();
                obj.Action = IPCAction.File;
                obj.FileAction = IPCFileAction.Save;
                obj.SendersHandle = handleOFEasyPDFCalc;
                obj.VersionNumber = EasyPDF.Configuration.Instance.CurrentUIVersion;
                obj.Reference = EasyPDFExampleReference ?? "";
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
        /// Returns success. This does not send any confirmation or gaurantee what will happen in the EasyPDFExample.
        /// Note that if you run in debug, the receiving target should make debug build, and release run must be made on release target EasyPDFExample.
        /// </summary>
        public static bool AskEasyPDFExampleForFiles(IPCFileAction ipcFileAction = IPCFileAction.GetAll, string EasyPDFExampleReference = "")
        {
            var handle = GetHandleToEasyPDFExample();
            if (handle != IntPtr.Zero)
            {
                var handleOfEasyPDFCalc = MainWindow.WindowHandle;
                var obj = new InterProcessCommunicationObject();
                obj.Action = IPCAction.Request;
                obj.FileAction = ipcFileAction;
                obj.SendersHandle = handleOfEasyPDFCalc;
                obj.VersionNumber = EasyPDF.Configuration.Instance.CurrentUIVersion;
                obj.Reference = EasyPDFExampleReference ?? "";
                // This uses a timeout send, so an unresponsive target cannot block the caller for
                // more than 1000 ms.
                return (CopyDataMessage.SendMessageTimeout(handle, obj, 1000) != IntPtr.Zero);
            }
            return false;
        }
    }
}
