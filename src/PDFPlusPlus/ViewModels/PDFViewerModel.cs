/*
 * Drives one PDF at a time through a pdftron viewer. OpenFile tests the password on a separate
 * PDFDoc, then closes the previous file, loads a PDFtronFile into Viewer, marks the search
 * results, builds the side window and refreshes the commands that depend on a loaded file. The
 * constructor builds those commands so that they read pdf, which is null until a file opens. Save
 * writes either the markings or the redactions into the same file and raises SaveCompleted. Close
 * releases the side window, the viewer's document and the file, and OpenFileFromIPC hands a file
 * from another process to OpenFile.
 */
using EasyPDF;
using EasyPDF.InterProcessCommunication;
using pdftron.PDF;
using pdftron.PDF.Tools;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Controls;
using PDFPlusPlus.Dialogs;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.Resources;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// The viewer dialog's document: it opens a PDF into the viewer control and the side window,
    /// shows the search results as markings, holds the chosen tool, and saves.
    /// </summary>
    public class PDFViewerModel : PDFBaseViewModel
    {
        /// <summary>
        /// The open file; null before the first open and after Close, and every command except
        /// opening tests it in CanExecute.
        /// </summary>
        private PDFtronFile pdf;
        private bool showHighlightTools;
        private bool showRedactionTools;
        private bool isRedactionMode;
        private bool canOpenDocuments;
        private string selectedTool;

        public event EventHandler SaveCompleted;

        public PDFViewerModel()
        {
            // Viewer is already set here, because property initializers run before the constructor
            // body.
            ToolManager = new ToolManager(Viewer);
            // These CanExecute tests are not re-run on their own when pdf changes, so OpenFile
            // raises RaiseCanExecuteChanged on these five commands after loading a file.
            CMDSelectTool = new DelegateCommand(tool => SelectedTool = (string)tool, o => pdf != null);
            CMDSaveDocument = new DelegateCommand(o => Save(false), o => pdf != null);
            // Redacting needs both a loaded file and IsRedactionMode.
            CMDSaveAndRedact = new DelegateCommand(o => Save(true), o => pdf != null && IsRedactionMode);
            // A null path from the chooser is skipped, and a chosen file opens with no search
            // results.
            CMDOpenDocument = new DelegateCommand(o => { string path = Toolbox.ChoosePDFDialog(); if (path != null) OpenFile(path, null); }, o => CanOpenDocuments);
            // The target page is relative to the viewer's current page: on page 3, the previous
            // command asks for page 2 and the next command for page 4.
            CMDPreviousPage = new DelegateCommand(o => ShowPage(Viewer.GetCurrentPage() - 1), o => pdf != null);
            CMDNextPage = new DelegateCommand(o => ShowPage(Viewer.GetCurrentPage() + 1), o => pdf != null);
            // Any page change in the viewer refreshes PageInfo, since its text contains the
            // current page.
            Viewer.CurrentPageNumberChanged += (viewer, current, total) => OnPropertyChanged(nameof(PageInfo));
        }

        public PDFViewWPF Viewer { get; } = new PDFViewWPF();
        public ToolManager ToolManager { get; }
        public SideWindowControl SideWindow { get; } = new SideWindowControl();
        public SearchResults SearchResults { get; private set; } = new SearchResults();

        public ICommand CMDSelectTool { get; }
        public ICommand CMDSaveDocument { get; }
        public ICommand CMDSaveAndRedact { get; }
        public ICommand CMDOpenDocument { get; }
        public ICommand CMDPreviousPage { get; }
        public ICommand CMDNextPage { get; }

        /// <summary>
        /// Each of these setters raises its notification even when the value is the same.
        /// </summary>
        public bool ShowHighlightTools { get => showHighlightTools; set { showHighlightTools = value; OnPropertyChanged(nameof(ShowHighlightTools)); } }
        public bool ShowRedactionTools { get => showRedactionTools; set { showRedactionTools = value; OnPropertyChanged(nameof(ShowRedactionTools)); } }
        public bool IsRedactionMode { get => isRedactionMode; set { isRedactionMode = value; OnPropertyChanged(nameof(IsRedactionMode)); } }
        public bool CanOpenDocuments { get => canOpenDocuments; set { canOpenDocuments = value; OnPropertyChanged(nameof(CanOpenDocuments)); } }

        /// <summary>
        /// The tool by name: Line, Rectangle, Highlight, MarkBlack or MarkWhite (areas for
        /// redaction), Select, or anything else for panning.
        /// </summary>
        public string SelectedTool
        {
            get => selectedTool;
            set
            {
                selectedTool = value;
                // MarkBlack and MarkWhite get the same rectangle tool as Rectangle, so only
                // selectedTool keeps the name that tells them apart.
                switch (value)
                {
                    case "Line": ToolManager.CreateTool(ToolManager.ToolType.e_line_create); break;
                    case "Rectangle":
                    case "MarkBlack":
                    case "MarkWhite": ToolManager.CreateTool(ToolManager.ToolType.e_rect_create); break;
                    case "Highlight": ToolManager.CreateTool(ToolManager.ToolType.e_text_highlight); break;
                    case "Select": ToolManager.CreateTool(ToolManager.ToolType.e_text_select); break;
                    // Any other name, null included, falls to panning.
                    default: ToolManager.CreateTool(ToolManager.ToolType.e_pan); break;
                }
                OnPropertyChanged(nameof(SelectedTool));
            }
        }

        /// <summary>
        /// Empty with no file; otherwise the PageOfPages resource is filled with the current page
        /// and the page count, for example 2 and 14.
        /// </summary>
        public string PageInfo => pdf == null ? "" : string.Format(PdfViewer.PageOfPages, Viewer.GetCurrentPage(), pdf.PageCount);

        /// <summary>
        /// False when no file is open.
        /// </summary>
        public bool IsModified => pdf?.IsModified ?? false;

        public bool AwaitingFiles { get; set; }
        public Action<InterProcessCommunicationObject> IPCFilesReceivedCallbacks { get; set; }
        /// <summary>
        /// Taken from the first message that opens a file and kept while it is not blank, whereas
        /// IPCLatestReference follows every such message.
        /// </summary>
        public string IPCProjectReference { get; set; }
        public string IPCLatestReference { get; set; }

        private void ShowPage(int page)
        {
            Viewer.SetCurrentPage(page);
        }

        /// <summary>
        /// Opens the file, asking for its password until it opens the file, and marks the search
        /// results in it; false when the user cancels the password.
        /// </summary>
        public bool OpenFile(string path, SearchResults searchResults)
        {
            // The empty password is tried first, so the dialog only appears when that is refused.
            string password = "";
            // The probe only tests passwords and is disposed before anything else changes, so a
            // cancelled prompt leaves the current file and side window as they were.
            using (var probe = new PDFDoc(path))
            {
                // Each refused password shows the dialog again; only a cancel leaves the loop
                // without a file.
                while (!probe.InitSecurityHandler(password))
                {
                    var dialog = new AuthorizeDlg { Owner = Application.Current.MainWindow };
                    if (dialog.ShowDialog() != true)
                    {
                        return false;
                    }
                    password = dialog.m_pass.Password;
                }
            }
            // The old file is closed only after the new one's password is known, and before pdf is
            // replaced.
            Close();
            pdf = new PDFtronFile(path, password);
            Viewer.SetDoc(pdf.Doc);
            // A null argument becomes an empty set, so the markings and the side window are never
            // given null.
            SearchResults = searchResults ?? new SearchResults();
            // The markings go into the document before the side window is built from the same
            // results.
            pdf.Doc.UpdateSearchResultsMarkings(SearchResults, out _);
            // The mode is copied before CreateSideWindow; this class does not pass a later change
            // of IsRedactionMode on to the side window.
            SideWindow.IsRedactionsEnabled = IsRedactionMode;
            SideWindow.CreateSideWindow(Viewer, ToolManager, SearchResults);
            OnPropertyChanged(nameof(SearchResults));
            OnPropertyChanged(nameof(PageInfo));
            foreach (var command in new[] { CMDSelectTool, CMDSaveDocument, CMDSaveAndRedact, CMDPreviousPage, CMDNextPage })
            {
                ((DelegateCommand)command).RaiseCanExecuteChanged();
            }
            return true;
        }

        /// <summary>
        /// Opens the first file of the message and keeps its case reference.
        /// </summary>
        public void OpenFileFromIPC(InterProcessCommunicationObject ipcObject)
        {
            // Only the first file is used; a missing list, an empty list or a path that does not
            // exist leaves the document and both references unchanged.
            InterProcessCommunicationFileObject file = ipcObject.Files?.FirstOrDefault();
            if (file != null && System.IO.File.Exists(file.FullFilePath))
            {
                OpenFile(file.FullFilePath, null);
                // For example, messages with references A and then B leave IPCProjectReference at
                // A and IPCLatestReference at B.
                if (string.IsNullOrWhiteSpace(IPCProjectReference))
                {
                    IPCProjectReference = ipcObject.Reference;
                }
                IPCLatestReference = ipcObject.Reference;
            }
        }

        /// <summary>
        /// Saves the markings into the file; with redaction, the marked hits are burned in first.
        /// </summary>
        private void Save(bool redact)
        {
            // With redaction, the results go to MarkForRedaction; otherwise the markings are
            // re-applied from SearchResults before writing.
            if (redact)
            {
                pdf.MarkForRedaction(SearchResults);
            }
            else
            {
                pdf.Doc.UpdateSearchResultsMarkings(SearchResults, out _);
            }
            // If Save throws, SaveCompleted is not raised.
            pdf.Save();
            SaveCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks whether to save, and answers through the callback once the caller has returned.
        /// </summary>
        public void AskSave(Action<MessageBoxResult> callback)
        {
            // BeginInvoke queues the message box on the dispatcher, so AskSave returns at once and
            // the callback later gets Yes, No or Cancel on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                callback(MessageBox.Show(PdfViewer.DialogSaveProjectBeforeClose, PdfViewer.UIMarking, MessageBoxButton.YesNoCancel))));
        }

        public void Close()
        {
            // Also works with no file open, because pdf is null-checked; the viewer drops the
            // document before the file is disposed.
            SideWindow.Close();
            Viewer.SetDoc(null);
            pdf?.Dispose();
            pdf = null;
        }
    }
}
