/*
 * The main window, which routes incoming files to its tool tabs. Files arrive from three sources.
 * Command-line arguments are opened at load. Newline-separated paths come over a per-user named
 * pipe from a second copy. WM_COPYDATA messages come from partner programs through a window hook.
 * Pipe and command-line paths go to the Stamp tab. Copy-data messages are parsed synchronously,
 * then handled later on the dispatcher, where the FileAction chooses the tab and view. Binder
 * messages go to the legal binder window. Static AppWindow and WindowHandle expose the window, and
 * the taskbar progress properties can be set from any thread.
 */
using EasyPDF;
using EasyPDF.InterProcessCommunication;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Dialogs;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.InterProcessCommunication;
using PDFPlusPlus.Views;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace PDFPlusPlus
{
    /// <summary>
    /// The main window: one tab per tool, the taskbar progress, the server end of the pipe through
    /// which a second copy hands over its arguments, and the receiver of the partner programs'
    /// messages.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow AppWindow { get; private set; }

        public static IntPtr WindowHandle { get; private set; }

        /// <summary>
        /// The user name in the pipe name keeps copies run by different Windows users on separate
        /// pipes.
        /// </summary>
        private readonly NamedPipeManager pipe = new NamedPipeManager("PDFPlusPlus" + Environment.UserName);

        public MainWindow()
        {
            // The language is set before any text is loaded.
            _ = LanguageManager.Instance;
            // PDFNet is loaded and the merge routine handed to PDFfiles before any view is created
            // by InitializeComponent.
            PDFNetLoader.Instance().LoadAssembly();
            PDFfiles.delegateMergeFunction = PDFtronFile.MergePDFs;

            AppWindow = this;
            InitializeComponent();

            // Each line of a message is one path, and blank lines from "\r\n" pairs are dropped.
            // Invoke runs the opening on the UI thread and blocks the raising thread until it
            // finishes.
            pipe.ReceiveString += message => Dispatcher.Invoke(() => OpenArguments(message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
            pipe.StartServer();
            Closed += (s, e) => pipe.StopServer();
            // Element 0 of the command line is the program itself. Opening waits for Loaded so the
            // tab views exist.
            Loaded += (s, e) => OpenArguments(Environment.GetCommandLineArgs().Skip(1));
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from this point, so the copy-data hook can be attached
            // no earlier.
            WindowHandle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(WindowHandle)?.AddHook(OnWndProc);
        }

        /// <summary>
        /// A message from a partner program counts as its ping; its files go to the tool that asked
        /// for them, to the viewer, or to the legal binder window.
        /// </summary>
        private IntPtr OnWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returning with handled left false lets WPF process every other message normally.
            if (msg != CopyDataMessage.WM_COPYDATA)
            {
                return IntPtr.Zero;
            }
            // WM_COPYDATA data is valid only while the message is being handled, so it is parsed
            // here before the deferred work below.
            CopyDataMessage.CopyDataStruct cds = CopyDataMessage.LParamToCopyDataStruct(lParam);
            if (!InterProcessCommunicationObject.TryParse(cds, out InterProcessCommunicationObject message))
            {
                return IntPtr.Zero;
            }
            // Only the low 16 bits of dwData are compared to tell binder messages apart.
            bool forBinder = (short)cds.DwData == (short)InterProcessCommunicationType.BinderWindow;
            handled = true;
            BritetroCommunication.LastReceiveHandle = message.SendersHandle;
            BritetroCommunication.LastVersionNumber = message.VersionNumber;
            // The real work is deferred so the sender's synchronous send returns without waiting
            // for files to open. Exceptions are reported instead of escaping into the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BritetroCommunication.PingReceived(message.SendersHandle);
                try
                {
                    Receive(message, forBinder);
                }
                catch (Exception ex)
                {
                    CommunicationService.submitErrorReport(ex, null, "MainWindow.OnWndProc");
                }
            }));
            // A nonzero result tells the sender the message was accepted.
            return new IntPtr(1);
        }

        private void Receive(InterProcessCommunicationObject message, bool forBinder)
        {
            string sender = EasyPDF.InterProcessCommunication.Helpers.GetProcessNameByWindowHandle(message.SendersHandle);
            var file = message.Files.FirstOrDefault();
            // A binder message goes to the open binder window when there is one. Otherwise a new
            // binder window opens only if a file came with the message. Either way the main window
            // is not activated.
            if (forBinder || message.FileAction == IPCFileAction.Layer2Download)
            {
                var binder = Application.Current.Windows.OfType<LegalBinderWindow>().FirstOrDefault();
                if (binder != null)
                {
                    binder.HandleIPCObject(message);
                }
                else if (file != null)
                {
                    new LegalBinderWindow(message) { Owner = this }.Show();
                }
                return;
            }
            if (file == null)
            {
                return;
            }
            // OpenFile shows the file in a separate viewer dialog, whatever its FileAction.
            if (message.Action == IPCAction.OpenFile)
            {
                new ViewerDialog(file.FullFilePath) { Owner = this }.Show();
                return;
            }
            // Tab indices must match the XAML order: 0 Stamp, 1 Multi, 2 Merge, 3 Split, 4 Rotate,
            // 5 Redact. For example, saveas selects tab 3 and opens the first file in the split
            // view with the sender's name and reference.
            switch (message.FileAction)
            {
                case IPCFileAction.MergingCandidate:
                    TabControlMain.SelectedIndex = 2;
                    PDFMergeView.MergeView.AddFiles(message, sender);
                    break;
                case IPCFileAction.saveas:
                    TabControlMain.SelectedIndex = 3;
                    PDFSplitView.SplitView.OpenFile(file.FileDescription, file.FullFilePath, sender, message.Reference);
                    break;
                case IPCFileAction.ReceiveNewSource:
                    TabControlMain.SelectedIndex = 4;
                    PDFRotateView.RotateView.OpenFile(file.FileDescription, file.FullFilePath, sender, message.Reference);
                    break;
                case IPCFileAction.ChooseSingleFile:
                    TabControlMain.SelectedIndex = 5;
                    PDFRedactView.RedactView.OpenFile(file.FileDescription, file.FullFilePath, sender, message.Reference);
                    break;
                case IPCFileAction.ReplaceInDMS:
                    TabControlMain.SelectedIndex = 1;
                    PDFMultiView.MultiView.AddFiles(message, sender);
                    break;
                default:
                    TabControlMain.SelectedIndex = 0;
                    PDFStampView.StampView.OpenFile(file.FileDescription, file.FullFilePath, sender, message.Reference);
                    break;
            }
            Activate();
        }

        public TaskbarItemProgressState TaskbarItemProgressState
        {
            get => TaskbarInfo.ProgressState;
            // Setting goes through Invoke so background work can report progress, while reading
            // must happen on the UI thread.
            set => Dispatcher.Invoke(() => TaskbarInfo.ProgressState = value);
        }

        public double TaskbarItemProgressValue
        {
            get => TaskbarInfo.ProgressValue;
            set => Dispatcher.Invoke(() => TaskbarInfo.ProgressValue = value);
        }

        /// <summary>
        /// Opens each existing file in the Stamp tool and brings the window to the front; a message
        /// with no file only brings it to the front.
        /// </summary>
        private void OpenArguments(System.Collections.Generic.IEnumerable<string> arguments)
        {
            // Each path is trimmed and skipped unless it exists. For example, " a.pdf" opens
            // a.pdf, and a missing path is ignored without a message.
            foreach (string file in arguments.Select(a => a.Trim()).Where(File.Exists))
            {
                TabControlMain.SelectedIndex = 0;
                PDFStampView.StampView.OpenFile(Path.GetFileName(file), file);
            }
            // A minimized window is restored first so that Activate brings it into view.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
    }
}
