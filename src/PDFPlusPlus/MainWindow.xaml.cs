using EasyPDF;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace PDFPlusPlus
{
    /// <summary>
    /// The main window: one tab per tool, the taskbar progress, and the server end of the pipe
    /// through which a second copy hands over its arguments.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow AppWindow { get; private set; }

        public static IntPtr WindowHandle { get; private set; }

        private readonly NamedPipeManager pipe = new NamedPipeManager("PDFPlusPlus" + Environment.UserName);

        public MainWindow()
        {
            // The language is set before any text is loaded.
            _ = LanguageManager.Instance;
            PDFNetLoader.Instance().LoadAssembly();
            PDFfiles.delegateMergeFunction = PDFtronFile.MergePDFs;

            AppWindow = this;
            InitializeComponent();

            pipe.ReceiveString += message => Dispatcher.Invoke(() => OpenArguments(message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
            pipe.StartServer();
            Closed += (s, e) => pipe.StopServer();
            Loaded += (s, e) => OpenArguments(Environment.GetCommandLineArgs().Skip(1));
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WindowHandle = new WindowInteropHelper(this).Handle;
        }

        public TaskbarItemProgressState TaskbarItemProgressState
        {
            get => TaskbarInfo.ProgressState;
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
            foreach (string file in arguments.Select(a => a.Trim()).Where(File.Exists))
            {
                TabControlMain.SelectedIndex = 0;
            }
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
    }
}
