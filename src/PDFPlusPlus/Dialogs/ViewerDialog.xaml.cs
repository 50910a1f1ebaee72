/*
 * Hosts a PDF viewer model's viewer and sidebar in a window sized to the primary screen, opens an
 * optional file once the window is loaded, and asks to save unsaved changes before it closes. The
 * constructor stores the initial path and search results, and the Loaded handler uses them once
 * and then clears them. Closing may cancel the first close and close again from the save prompt's
 * callback. Closed releases the model and brings the owner forward. A window-message hook receives
 * WM_COPYDATA from other processes, records the sender and passes file-open requests to
 * HandleIPCObject, which does its work later on the dispatcher.
 */
using EasyPDF;
using EasyPDF.InterProcessCommunication;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.InterProcessCommunication;
using PDFPlusPlus.ViewModels;
using Sentry;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace PDFPlusPlus.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewerDialog.xaml
    /// </summary>
    public partial class ViewerDialog : Window
    {
        /// <summary>
        /// Path to open when the window loads. It is cleared after the Loaded handler has used it.
        /// </summary>
        string initialLoadFilePath;

        SearchResults initialSearchResults;

        PDFViewerModel pdfViewModel;
        
        public ViewerDialog(string pathToFile = null, SearchResults searchResults = null, bool showHighlightTools = true, bool showRedactionTools = true, bool canOpenFiles = false)
        {
            InitializeComponent();

            // The DataContext must already be a PDFViewerModel, set by the XAML. Otherwise
            // pdfViewModel is null and the next line throws.
            pdfViewModel = DataContext as PDFViewerModel;
            PDFGrid.Children.Add(pdfViewModel.Viewer);
            Sidebar.Children.Add(pdfViewModel.SideWindow);
            pdfViewModel.ShowHighlightTools = showHighlightTools;
            pdfViewModel.ShowRedactionTools = showRedactionTools;
            // Redaction mode starts on whenever redaction tools are shown. The Loaded handler can
            // then hide one of the tool sets.
            pdfViewModel.IsRedactionMode = showRedactionTools;
            pdfViewModel.CanOpenDocuments = canOpenFiles;

            // The window covers 90% of the primary screen's height and 80% of its width. For
            // example, a 1080 by 1920 screen gives 972 by 1536.
            Height = SystemParameters.PrimaryScreenHeight * 0.9;
            Width = SystemParameters.PrimaryScreenWidth * 0.8;

            initialSearchResults = searchResults;
            initialLoadFilePath = pathToFile;
            Loaded += ViewerDialog_Loaded;
            Closing += ViewerDialog_Closing;
            Closed += ViewerDialog_Closed;
        }

        void ViewerDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // A missing or empty path simply opens nothing. Once a file is loaded, further
            // documents cannot be opened or dropped; a cancelled password closes the viewer.
            if (!string.IsNullOrEmpty(initialLoadFilePath) && File.Exists(initialLoadFilePath))
            {
                if (!pdfViewModel.OpenFile(initialLoadFilePath, initialSearchResults))
                {
                    Close();
                    return;
                }
                pdfViewModel.CanOpenDocuments = false;
            }

            // Highlight tools take priority. If both tool sets were requested, the Line tool is
            // selected and the redaction tools are hidden.
            if (pdfViewModel.ShowHighlightTools)
            {
                pdfViewModel.SelectedTool = "Line";
                pdfViewModel.ShowRedactionTools = false;
            }
            else if (pdfViewModel.ShowRedactionTools)
            {
                pdfViewModel.IsRedactionMode = true;
                pdfViewModel.ShowHighlightTools = false;
            }

            // Clearing the initial inputs means a later Loaded event will not open the same file
            // again.
            initialLoadFilePath = null;
            initialSearchResults = null;
            _isclosing = false;
            _justClose = false;
        }

        void ViewerDialog_Closed(object sender, EventArgs e)
        {
            // The model is closed and dropped, and the DataContext is cleared, so the window holds
            // no reference to it.
            pdfViewModel?.Close();
            pdfViewModel = null;

            DataContext = null;

            // Turning Topmost on and then off brings the owner to the front without keeping it on
            // top. An owner must have been set, or this line throws.
            Owner.Topmost = true;
            Owner.Topmost = false;
            Owner.Focus();
        }

        /// <summary>
        /// When set, the next close skips the save prompt and goes straight ahead.
        /// </summary>
        bool _justClose;

        bool _isclosing;
        /// <summary>
        /// If the document is modified, the first close is cancelled and AskSave is shown. Its
        /// callback then decides. Cancel keeps the window open. No closes at once. Yes starts a
        /// save, and when SaveCompleted fires, Close is called again with _justClose set, so this
        /// handler takes the else branch and closes the model.
        /// </summary>
        void ViewerDialog_Closing(object sender, CancelEventArgs e)
        {
            _isclosing = true;
            if (!_justClose && pdfViewModel.IsModified)
            {
                _justClose = true;
                pdfViewModel.AskSave((messageBoxResult) =>
                {
                    switch (messageBoxResult)
                    {
                        case System.Windows.MessageBoxResult.Cancel:
                            _justClose = false;
                            break;
                        case System.Windows.MessageBoxResult.Yes:
                            pdfViewModel.SaveCompleted += (s, args) =>
                            {
                                _justClose = true;
                                Close();
                            };
                            // The flag stays cleared while the save runs, so a close attempted
                            // before the save completes prompts again.
                            _justClose = false;
                            pdfViewModel.CMDSaveDocument.Execute(null);
                            break;
                        case System.Windows.MessageBoxResult.No:
                            _justClose = true;
                            Close();
                            break;
                        default:
                            break;
                    }
                });
                // The current close is always cancelled here. The window closes only through a
                // later Close from the callback.
                e.Cancel = true;
            }
            else
            {
                pdfViewModel.Close();
            }

            // _isclosing stays true only when the close goes ahead.
            _isclosing = !e.Cancel;
        }

        void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The message hook is added here because the window's HwndSource is not available until
        /// the source has been initialized.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)?.AddHook(OnWndProc);
        }

        #region Drop files
        /// <summary>
        /// Only the first dropped file is opened. Drops are ignored once opening is disabled, for
        /// example after the initial file was loaded.
        /// </summary>
        void mainGrid_Drop(object sender, DragEventArgs e)
        {
            if (pdfViewModel.CanOpenDocuments && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                pdfViewModel.OpenFile(files[0], null);
            }
        }

        void mainGrid_DragOver(object sender, DragEventArgs e)
        {
            // DragOver reuses the DragEnter logic, so the cursor effect stays the same while the
            // drag moves over the grid.
            mainGrid_DragEnter(sender, e);
        }

        void mainGrid_DragEnter(object sender, DragEventArgs e)
        {
            if (!pdfViewModel.CanOpenDocuments)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptor"))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
        #endregion

        /// <summary>
        /// Forwards to the model, which holds the flag that decides where incoming IPC files are
        /// sent.
        /// </summary>
        internal bool AwaitingFiles { get => pdfViewModel.AwaitingFiles; set => pdfViewModel.AwaitingFiles = value; }

        #region IPC
        /// <summary>
        /// The returned pointer is the message result. IsRunning returns 0, Minimize and Maximize
        /// return 1, and any other case returns zero. handled is set only after a successful parse,
        /// and any exception is reported and leaves the message unhandled.
        /// </summary>
        IntPtr OnWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var retObj = IntPtr.Zero;

            if (msg == CopyDataMessage.WM_COPYDATA)
            {
                try
                {
                    CopyDataMessage.CopyDataStruct cds = CopyDataMessage.LParamToCopyDataStruct(lParam);
                    // Only messages of the main window's type, in the low 16 bits of DwData, are
                    // parsed. Any other WM_COPYDATA is left unhandled.
                    if ((short)cds.DwData == (short)InterProcessCommunicationType.Main)
                    {
                        if (InterProcessCommunicationObject.TryParse(cds, out InterProcessCommunicationObject ipcObject) && ipcObject != null)
                        {
                            // The sender's handle and version are stored so that later replies can
                            // target that process.
                            BritetroCommunication.LastReceiveHandle = ipcObject.SendersHandle;
                            BritetroCommunication.LastVersionNumber = ipcObject.VersionNumber;

                            switch (ipcObject.Action)
                            {
                                case IPCAction.OpenFile:
                                    HandleIPCObject(ipcObject);
                                    break;
                                case IPCAction.IsRunning:
                                    retObj = new IntPtr(0);
                                    break;
                                case IPCAction.MinimizeWindow:
                                    retObj = new IntPtr(1);
                                    break;
                                case IPCAction.MaximizeWindow:
                                    retObj = new IntPtr(1);
                                    break;
                                default:
                                    break;
                            }

                            // The ping is queued on the dispatcher, so it runs after this message
                            // has returned to the sender.
                            _ = Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BritetroCommunication.PingReceived(ipcObject.SendersHandle);
                            }));

                            handled = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    CommunicationService.submitErrorReport(exception);
                    if (SentrySdk.IsEnabled)
                    {
                        SentrySdk.CaptureException(exception);
                    }
                }
            }

            return retObj;
        }

        /// <summary>
        /// Only OpenFile with at least one file does anything. The other actions fall through
        /// without effect.
        /// </summary>
        public void HandleIPCObject(InterProcessCommunicationObject ipcObject)
        {
            try
            {
                switch (ipcObject.Action)
                {
                    case IPCAction.OpenFile:
                        if (ipcObject.Files != null && ipcObject.Files.Count > 0)
                        {
                            var senderProcess = EasyPDF.InterProcessCommunication.Helpers.GetProcessNameByWindowHandle(ipcObject.SendersHandle);

                            // Turning Topmost on and then off brings this window forward without
                            // keeping it above other windows.
                            Topmost = true;
                            Topmost = false;
                            Focus();

                            _ = Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // While waiting for files with callbacks registered, the files go
                                // to those callbacks instead of being opened. The sender's
                                // reference is kept only when no project reference is set.
                                if (AwaitingFiles && pdfViewModel.IPCFilesReceivedCallbacks != null)
                                {
                                    pdfViewModel.IPCFilesReceivedCallbacks?.Invoke(ipcObject);

                                    if (string.IsNullOrWhiteSpace(pdfViewModel.IPCProjectReference))
                                    {
                                        pdfViewModel.IPCLatestReference = ipcObject.Reference;
                                    }
                                }
                                else
                                {
                                    pdfViewModel.OpenFileFromIPC(ipcObject);
                                }
                            }));
                        }
                        break;
                    case IPCAction.IsRunning:
                        break;
                    case IPCAction.MinimizeWindow:
                        break;
                    case IPCAction.MaximizeWindow:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                CommunicationService.submitErrorReport(exception);
                if (SentrySdk.IsEnabled)
                {
                    SentrySdk.CaptureException(exception);
                }
            }
        }
        #endregion
    }
}
