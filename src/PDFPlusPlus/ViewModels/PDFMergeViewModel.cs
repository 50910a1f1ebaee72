/*
 * Holds the state and commands for a screen that merges a list of PDF files into one document.
 * Files reach the observable PDFFiles list from a file dialog, from drag-and-drop (plain file
 * drops or virtual FileGroupDescriptor drops) or from AddFilestoCollection; zip archives are
 * unpacked, folders are expanded and convertible files are converted to PDF on a background task.
 * Stamp, page-number and OCR settings are not kept in fields but written onto one shared PDFfile,
 * commonFileInfo, which DoWork hands to EasyPDFMethods.ProcessPDF after the merge.
 * ProcessPDFCommand starts or cancels a BackgroundWorker whose progress flows through
 * ProgressReporter, ReportProgress and ProgressChanged into CurrentProgress, which also drives the
 * taskbar progress. RunWorkerCompleted reports the outcome, disposes every file and re-queries the
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using EasyPDF;
using EasyPDF.Helpers;
using EasyPDF.InterProcessCommunication;
using EasyPDF.Reporting;
using GongSolutions.Wpf.DragDrop;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.InterProcessCommunication;
using static PDFPlusPlus.Views.PDFMultiView;

namespace PDFPlusPlus.ViewModels
{
    using Resources = PDFPlusPlus.Resources.Resources;

    internal class PDFMergeViewModel : PDFBaseViewModel, IDropTarget
    {
        private PDFfiles pdfFiles;
        private readonly PDFfile commonFileInfo;
        private readonly BackgroundWorker worker;
        private int currentProgress;
        private string currentProgressDescription;

        public Configuration config => Configuration.Instance;

        public bool BookmarkeditorEnabled
        {
            get
            {
                // The configuration value is a string; when it is missing or not a boolean literal
                // such as "true" or "False", TryParse fails and the editor counts as disabled.
                if (bool.TryParse(config.getConfiguration("BookmarkeditorEnabled"), out bool tmp)) return tmp;
                return false;
            }
        }

        public Configuration Config => config;

        public PDFfiles PDFFiles
        {
            get => pdfFiles;
            set
            {
                // MultiNumberOfPages and MultiSummary are computed from the list, so a new list
                // must raise change for them too.
                if (pdfFiles != value)
                {
                    pdfFiles = value;
                    OnPropertyChanged("PDFFiles");
                    OnPropertyChanged("MultiNumberOfPages");
                    OnPropertyChanged("MultiSummary");
                    ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public int MultiNumberOfPages
        {
            get
            {
                var result = 0;
                // Sums the page counts of all files, e.g. three files with 2, 5 and 1 pages give
                // 8.
                foreach (var pdffile in PDFFiles) result += pdffile.PageCount;
                return result;
            }
        }

        public string MultiSummary
        {
            get
            {
                // An empty list gives an empty summary; otherwise the resource format gets the
                // file count and the page total, e.g. 3 and 8.
                return PDFFiles.Count > 0 ? string.Format(
                    Resources.DocumentPagesSummary,
                    PDFFiles.Count,
                    MultiNumberOfPages) : "";
            }
        }

        #region Stamp properties

        public bool MergeCollection { get; set; }
        public bool BulkProcessing { get; set; }
        public string BulkDestinationSuffix
        {
            get => _bulkDestinationSuffix;
            set
            {
                if (_bulkDestinationSuffix != value)
                {
                    _bulkDestinationSuffix = value;
                    OnPropertyChanged("BulkDestinationSuffix");
                }
            }
        }

        public string BulkDestionationEnum { get; set; } = "subfolder";

        /// <summary>
        /// From here on most properties store their value on commonFileInfo instead of in a field,
        /// so the settings travel with the PDFfile that DoWork passes to ProcessPDF. Each setter
        /// raises a change only when the value actually differs.
        /// </summary>
        public string OriginalFullPathName
        {
            get => commonFileInfo.OriginalFullPathName;
            set
            {
                if (commonFileInfo.OriginalFullPathName != value)
                {
                    commonFileInfo.OriginalFullPathName = value;
                    OnPropertyChanged("OriginalFullPathName");
                    // Keeps the display name in step with the path; the name keeps its extension,
                    // e.g. "C:\docs\Report.pdf" gives "Report.pdf", and the OriginalFileName
                    // setter raises its own change.
                    OriginalFileName = Path.GetFileName(value);
                }
            }
        }

        public string OriginalFileName
        {
            get => commonFileInfo.OriginalFileName;
            set
            {
                if (commonFileInfo.OriginalFileName != value)
                {
                    commonFileInfo.OriginalFileName = value;
                    OnPropertyChanged("OriginalFileName");
                }
            }
        }

        public bool InsertStamp
        {
            get => commonFileInfo.MustApplyStamp;
            set
            {
                if (commonFileInfo.MustApplyStamp != value)
                {
                    commonFileInfo.MustApplyStamp = value;
                    OnPropertyChanged("InsertStamp");
                }
            }
        }

        public string AnnexNumber
        {
            get => commonFileInfo.AnnexNumber;
            set
            {
                if (commonFileInfo.AnnexNumber != value)
                {
                    commonFileInfo.AnnexNumber = value;
                    OnPropertyChanged("AnnexNumber");
                }
            }
        }

        public string AnnexLine
        {
            get => commonFileInfo.AnnexLine;
            set
            {
                if (commonFileInfo.AnnexLine != value)
                {
                    commonFileInfo.AnnexLine = value;
                    OnPropertyChanged("AnnexLine");
                }
            }
        }

        public string SecondLine
        {
            get => commonFileInfo.SecondLine;
            set
            {
                if (commonFileInfo.SecondLine != value)
                {
                    commonFileInfo.SecondLine = value;
                    OnPropertyChanged("SecondLine");
                }
            }
        }

        public float MarginRight
        {
            get => commonFileInfo.StampMarginRight;
            set
            {
                if (commonFileInfo.StampMarginRight != value)
                {
                    commonFileInfo.StampMarginRight = value;
                    OnPropertyChanged("MarginRight");
                }
            }
        }

        public float MarginTop
        {
            get => commonFileInfo.StampMarginTop;
            set
            {
                if (commonFileInfo.StampMarginTop != value)
                {
                    commonFileInfo.StampMarginTop = value;
                    OnPropertyChanged("MarginTop");
                }
            }
        }

        #endregion

        #region Page numbers properties

        public bool InsertPageNumbers
        {
            get => commonFileInfo.MustApplyPageNumbers;
            set
            {
                if (commonFileInfo.MustApplyPageNumbers != value)
                {
                    commonFileInfo.MustApplyPageNumbers = value;
                    OnPropertyChanged("InsertPageNumbers");
                }
            }
        }

        public int PageNumberStart
        {
            get => commonFileInfo.PageNumberFirst;
            set
            {
                if (commonFileInfo.PageNumberFirst != value)
                {
                    commonFileInfo.PageNumberFirst = value;
                    OnPropertyChanged("PageNumberStart");
                }
            }
        }

        public int PageNumberOffset
        {
            get => commonFileInfo.PageNumberOffset;
            set
            {
                if (commonFileInfo.PageNumberOffset != value)
                {
                    commonFileInfo.PageNumberOffset = value;
                    NotifyPropertyChanged("PageNumberOffset");
                }
            }
        }

        public bool DoublePage
        {
            get => commonFileInfo.DoublePage;
            set
            {
                if (commonFileInfo.DoublePage != value)
                {
                    commonFileInfo.DoublePage = value;
                    OnPropertyChanged("DoublePage");
                }
            }
        }

        public bool PlaceBottom
        {
            get => commonFileInfo.PageNumberVerticalAlignBottom;
            set
            {
                if (commonFileInfo.PageNumberVerticalAlignBottom != value)
                {
                    commonFileInfo.PageNumberVerticalAlignBottom = value;
                    OnPropertyChanged("PlaceBottom");
                }
            }
        }

        /// <summary>
        /// Packs the two placement flags into one index: bottom alignment adds 1 and centering adds
        /// 2, so bottom and centered gives 3. A null PageNumberCentered counts as false, e.g.
        /// bottom true with centered null reads as 1.
        /// </summary>
        public int PageNumberPlacement
        {
            get
            {
                if (!commonFileInfo.PageNumberVerticalAlignBottom && !commonFileInfo.PageNumberCentered.GetValueOrDefault())
                    return 0;
                if (commonFileInfo.PageNumberVerticalAlignBottom && !commonFileInfo.PageNumberCentered.GetValueOrDefault())
                    return 1;
                if (!commonFileInfo.PageNumberVerticalAlignBottom && commonFileInfo.PageNumberCentered.GetValueOrDefault())
                    return 2;
                if (commonFileInfo.PageNumberVerticalAlignBottom && commonFileInfo.PageNumberCentered.GetValueOrDefault())
                    return 3;

                return 0;
            }
            set
            {
                // Only 0 to 3 change the flags; any other value leaves both flags as they were,
                // although the change notification below is still raised.
                switch (value)
                {
                    case 0:
                        commonFileInfo.PageNumberVerticalAlignBottom = false;
                        commonFileInfo.PageNumberCentered = false;
                        break;

                    case 1:
                        commonFileInfo.PageNumberVerticalAlignBottom = true;
                        commonFileInfo.PageNumberCentered = false;
                        break;

                    case 2:
                        commonFileInfo.PageNumberVerticalAlignBottom = false;
                        commonFileInfo.PageNumberCentered = true;
                        break;

                    case 3:
                        commonFileInfo.PageNumberVerticalAlignBottom = true;
                        commonFileInfo.PageNumberCentered = true;
                        break;
                }

                NotifyPropertyChanged("PageNumberPlacement");
            }
        }

        public bool PerformOCR
        {
            get => commonFileInfo.MustOCRScan;
            set
            {
                if (commonFileInfo.MustOCRScan != value)
                {
                    commonFileInfo.MustOCRScan = value;
                    OnPropertyChanged("PerformOCR");
                }
            }
        }

        public string OCRLang
        {
            get => commonFileInfo.OCRLanguage;
            set
            {
                if (commonFileInfo.OCRLanguage != value)
                {
                    commonFileInfo.OCRLanguage = value;
                    OnPropertyChanged("OCRLang");
                }
            }
        }

        public bool OpenOnSuccess
        {
            get => openOnSuccess;
            set
            {
                if (openOnSuccess != value)
                {
                    openOnSuccess = value;
                    OnPropertyChanged("OpenOnSuccess");
                }
            }
        }
        #endregion

        /// <summary>
        /// DoubleSided is passed to Merge in DoWork, and setting it also copies the value into
        /// DoublePage so that page numbering follows the same layout; DoublePage can still be
        /// changed on its own afterwards.
        /// </summary>
        public bool DoubleSided
        {
            get => doubleSided;
            set
            {
                if (doubleSided != value)
                {
                    doubleSided = value;
                    OnPropertyChanged("DoubleSided");
                    DoublePage = value;
                }
            }
        }

        private bool _isloadingfiles = false;
        /// <summary>
        /// Set while AddFilestoCollectionAsync is running; the setter raises a change even when the
        /// value is unchanged.
        /// </summary>
        public bool IsLoadingFiles
        {
            get => _isloadingfiles;
            private set
            {
                _isloadingfiles = value;
                NotifyPropertyChanged("IsLoadingFiles");
            }
        }

        public ICommand ProcessPDFCommand { get; private set; }

        /// <summary>
        /// DoWork turns this into two flags for Merge: ImportOld sets the first, DeleteOldAddNew
        /// sets the second, and DeleteAll leaves both false.
        /// </summary>
        public bookmarkhandlingenum BookmarkHandling
        {
            get => _bookmarkHandling;
            set
            {
                _bookmarkHandling = value;
                NotifyPropertyChanged("BookmarkHandling");
            }
        }

        public ICommand CancelCommand { get; private set; }
        public ICommand ChoosePDFsCommand { get; private set; }
        private bool doubleSided;
        private bool openOnSuccess;

        private string _bulkDestinationSuffix = "PDFPlusPlus-filer";
        private bookmarkhandlingenum _bookmarkHandling = bookmarkhandlingenum.ImportOld;

        /// <summary>
        /// Makes WPF query CanExecute again for the three commands, so buttons that depend on the
        /// worker state or on the list contents enable or disable.
        /// </summary>
        public void InvalidateCommands()
        {
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFsCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Takes the file list and the commands from the caller; the BackgroundWorker, the shared
        /// commonFileInfo and the configuration and BritetroCommunication subscriptions are only
        /// set up by the parameterless constructor.
        /// </summary>
        public PDFMergeViewModel(PDFfiles pdffiles, ICommand processPDFCommand, ICommand cancelCommand)
        {
            pdfFiles = pdffiles;
            pdfFiles.CollectionChanged += ContentCollectionChanged;

            ProcessPDFCommand = processPDFCommand;
            CancelCommand = cancelCommand;
        }

        public PDFMergeViewModel()
        {
            pdfFiles = new PDFfiles();
            pdfFiles.CollectionChanged += ContentCollectionChanged;

            // Subscribes before commonFileInfo is created; the handler writes to commonFileInfo.
            Configuration.Instance.PropertyChanged += Configuration_PropertyChanged;
            BritetroCommunication.OnAvailabilityUpdate += BritetroCommunication_OnPing;
            commonFileInfo = new PDFfile();

            // Starts in merge mode, not bulk mode, with the result opened after a successful save.
            MergeCollection = true;
            BulkProcessing = false;
            OpenOnSuccess = true;

            // DoWork runs on a pool thread, while ProgressChanged and RunWorkerCompleted are
            // raised on the thread that called RunWorkerAsync, which is the UI thread when the
            // command is invoked from the UI.
            worker = new BackgroundWorker();
            worker.DoWork += DoWork;
            worker.ProgressChanged += ProgressChanged;
            worker.RunWorkerCompleted += RunWorkerCompleted;
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            // The same command starts and cancels the run through ToggleWorker, and
            // EnableProcessButton decides when it is clickable.
            ProcessPDFCommand = new DelegateCommand(o => ToggleWorker(), o => EnableProcessButton());
            // Cancelling is only offered while the worker is running; CancelAsync only sets
            // CancellationPending, which the merge code polls through WorkerCancelPending.
            CancelCommand = new DelegateCommand(o => worker.CancelAsync(), o => worker.IsBusy);
            // New files cannot be chosen while a run is in progress.
            ChoosePDFsCommand = new DelegateCommand(o => ChoosePDFsDialog(), o => !worker.IsBusy);
            // Sends the current sendersReference with the request; ChoosePDFsDialog clears that
            // reference when the user picks local files.
            AskBritetroForFilesCommand = new DelegateCommand(o => BritetroCommunication.AskBritetroForFiles(IPCFileAction.MergingCandidate, sendersReference), ce => BritetroEnabled);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // PermanentStamps is copied into the shared PDFfile whenever it changes in the
            // configuration, so the next ProcessPDF call uses the new value.
            if (e.PropertyName == nameof(EasyPDF.Configuration.PermanentStamps))
            {
                commonFileInfo.PermanentStamps = EasyPDF.Configuration.Instance.PermanentStamps;
            }
            else if (e.PropertyName == nameof(BookmarkeditorEnabled))
            {
                OnPropertyChanged("BookmarkeditorEnabled");
            }
        }

        #region Britetro AD related
        /// <summary>
        /// Raised when BritetroCommunication reports a change in availability.
        /// </summary>
        private void BritetroCommunication_OnPing(object sender, EventArgs e)
        {
            // tell the UI that britetro availability may have changed
            NotifyPropertyChanged(nameof(BritetroEnabled));
            ((DelegateCommand)AskBritetroForFilesCommand).RaiseCanExecuteChanged();
        }
        #endregion

        /// <summary>
        /// Starts the worker when it is idle and otherwise requests cancellation. In bulk mode the
        /// button label on MultiView is set directly, so it reads as a cancel button while running
        /// and as cancelling after the request.
        /// </summary>
        private void ToggleWorker()
        {
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
                if (BulkProcessing) MultiView.btnExecuteMulti.Content = Resources.UIButtonCancelProces;
            }
            else
            {
                worker.CancelAsync();
                if (BulkProcessing) MultiView.btnExecuteMulti.Content = Resources.UIButtonCancelling;
            }

            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFsCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Bulk mode keeps the button enabled while running, so it can act as cancel until a cancel
        /// is pending; in merge mode it is disabled while busy. Both modes need at least one file,
        /// e.g. an empty list gives false in either mode.
        /// </summary>
        private bool EnableProcessButton()
        {
            if (BulkProcessing)
            {
                return PDFFiles.Count > 0 && !worker.CancellationPending;
            }
            return PDFFiles.Count > 0 && !worker.IsBusy;
        }

        private bool IsRunning() => worker.IsBusy;

        /// <summary>
        /// Runs on the worker thread. When MergeCollection is false, the only work done is hooking
        /// progress and cancellation; no result is produced.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            // A new EasyPDFMethods is created for each run, and it reports progress and polls
            // cancellation through this view model.
            var easyPdfMethods = new EasyPDFMethods();
            easyPdfMethods.ProgressUpdate += ProgressReporter;
            easyPdfMethods.delegateCancelPending = WorkerCancelPending;

            // Removed before it is added, so a later run does not report each update twice.
            PDFFiles.ProgressUpdate -= ProgressReporter;
            PDFFiles.ProgressUpdate += ProgressReporter;
            // The file list polls the same cancellation flag while merging.
            PDFFiles.delegateCancelPending = WorkerCancelPending;

            // An empty list returns early without setting e.Cancel or throwing, so
            // RunWorkerCompleted takes the success branch and reports Done.
            if (PDFFiles.Count < 1)
            {
                e.Result = Resources.StatusErrorNoFiles;
                return;
            }
            try
            {
                if (MergeCollection)
                {
                    for (var i = 0; i < PDFFiles.Count; i++)
                    {
                        PDFFiles[i].StatusString = ""; // nulstil evt. fejlstreng fra forrige fil
                    }

                    // The worker is busy here, so this goes through ReportProgress as 1 percent.
                    ProgressReporter(1.0, Resources.StatusMergingFiles);

                    // fn is only the base name handed to Merge; the merged file path comes back
                    // from Merge, and fn is deleted on its own at the end if it exists.
                    var fn = Configuration.GetUniqTempFilename(""); // Uden extension!
                    // The merge function is a static delegate on PDFfiles, so it is swapped only
                    // for this call and restored right after it.
                    var oldMergeFunction = PDFfiles.delegateMergeFunction;
                    PDFfiles.delegateMergeFunction = PDFtronFile.MergePDFs; // use PDFTron for merging

                    // The two boolean flags come from BookmarkHandling, e.g. DeleteAll passes
                    // false for both; the last argument is fixed to false.
                    var tmpFileName = PDFFiles.Merge(fn, DoubleSided, BookmarkHandling == bookmarkhandlingenum.ImportOld, BookmarkHandling == bookmarkhandlingenum.DeleteOldAddNew, false);

                    // revert back
                    PDFfiles.delegateMergeFunction = oldMergeFunction;

                    // Post-processing only runs when page numbers or a stamp are requested; the
                    // OCR setting is not checked here. ProcessPDF returns a new path, which
                    // replaces the merged file as the result.
                    if (commonFileInfo.MustApplyPageNumbers || commonFileInfo.MustApplyStamp)
                    {
                        // process results
                        commonFileInfo.OriginalFullPathName = tmpFileName;
                        tmpFileName = easyPdfMethods.ProcessPDF(commonFileInfo);
                    }

                    e.Result = tmpFileName;

                    // Closes the shared PDFfile and clears its path so that it holds no merged
                    // file between runs; only its settings stay.
                    commonFileInfo.Close();
                    commonFileInfo.OriginalFullPathName = "";

                    // Vi skal have gemt den flettede fil et sted og vis det i DoneScreenen
                    var fileFilter = ".pdf";
                    // Suggests a name made from the first and last file, with invalid characters
                    // replaced by "_", e.g. "Report" and "Annex 3" give "Report - Annex 3.pdf".
                    // The names are passed through GetFileNameWithoutExtension once more, so a
                    // name such as "Budget v1.2" becomes "Budget v1".
                    var saveFile = Path.GetFileNameWithoutExtension(pdfFiles[0].OriginalFileName.ReplaceInvalidFileNameChars("_")) + " - " + Path.GetFileNameWithoutExtension(pdfFiles[pdfFiles.Count - 1].OriginalFileName.ReplaceInvalidFileNameChars("_")) + ".pdf";
                    var savedToBritetro = false; // sættes til true, så filen ikke bliver slettet

                    // Gem til Britetro eller på den valgte placering
                    if (SaveToBritetro && BritetroCommunication.SaveToBritetro(tmpFileName, saveFile, sendersReference))
                    {
                        // After a successful Britetro upload, the temp file itself becomes the
                        // result, and savedToBritetro keeps the cleanup below from deleting it.
                        saveFile = tmpFileName;
                        savedToBritetro = true;
                    }
                    else
                    {
                        // When the dialog yields null, nothing is copied and the result is null;
                        // an existing file at the chosen path is overwritten.
                        saveFile = Toolbox.SaveDialog(saveFile, fileFilter, $"(*{fileFilter})|*{fileFilter}");
                        if (tmpFileName != null && saveFile != null)
                        {
                            File.Copy(tmpFileName, saveFile, true);
                        }
                    }

                    e.Result = saveFile; // Vis "station 3" med information om den flettede fil.

                    // Slet den midlertidige fil der blev genereret under sammenfletningen
                    if (tmpFileName != null && tmpFileName != saveFile && File.Exists(tmpFileName) && !savedToBritetro) File.Delete(tmpFileName);
                    if (fn != null && fn != saveFile && File.Exists(fn) && !savedToBritetro) File.Delete(fn);


                    // Vis den flettede fil
                    if (OpenOnSuccess && !savedToBritetro)
                    {
                        Toolbox.OpenFile(saveFile);
                    }
                }
            }
            catch (Exception)
            {
                e.Result = Resources.StatusError;
                throw;
            }

            // Cancellation is only recorded after the work has returned; setting e.Cancel makes
            // RunWorkerCompleted take the cancelled branch.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends. Cancellation is checked before errors and
        /// errors before success, and every outcome ends by disposing all files and re-querying the
        /// commands.
        /// </summary>
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (BulkProcessing) MultiView.btnExecuteMulti.Content = Resources.UIButtonExecute;
            if (e.Cancelled)
            {
                // Called before the taskbar state is set, because the CurrentProgress setter may
                // switch the state to Normal first; the next line then clears it.
                ProgressReporter(100.0, Resources.StatusCancelled);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
            }
            else if (e.Error != null)
            {
                var errormessage = "";
                // Each branch matches the error's type or any type derived from it; other errors
                // leave errormessage empty.
                if (e.Error is EasyPDFException)
                {
                    var easyPDFException = e.Error as EasyPDFException;
                    errormessage = easyPDFException.ErrorMsg;
                }
                else if (e.Error is OutOfMemoryException)
                {
                    errormessage = Resources.ErrorOutOfMemory;
                }
                else if (e.Error is IOException)
                {
                    errormessage = Resources.ErrorFileInUse;
                }

                // A FileNotFoundException derives from IOException, so it shows the
                // ErrorErrorOccured text followed by the ErrorFileInUse text; an unlisted type
                // shows only the first text.
                ProgressReporter(100.0, Resources.ErrorErrorOccured + " " + errormessage);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Error;
                try
                {
                    // The first file is sent with the report; when the list is empty, indexing it
                    // throws and the empty catch below swallows that as well.
                    CommunicationService.submitErrorReport(e.Error, PDFFiles[0]); // prøv at indsend en fejlrapport
                }
                catch { } // failed to submit error report. We probably have the same issue as the error report is based on.. 
            }
            else
            {
                // Clears the per-file status strings after a successful run.
                for (var i = 0; i < PDFFiles.Count; i++)
                {
                    PDFFiles[i].StatusString = "";
                }

                ProgressReporter(100.0, Resources.StatusDone);
                if (MainWindow.AppWindow.IsActive)
                {
                    // progressbaren introducerer et tidsforsinkelse - vis kun Done hvis applikationen er active
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
                }
            }
            // Runs for every outcome, so the files in the list are disposed after each run.
            PDFFiles.DisposeAll();
            InvalidateCommands();
        }

        private bool WorkerCancelPending() => worker.CancellationPending;

        /// <summary>
        /// While the worker is busy the update goes through ReportProgress, so the UI properties
        /// are set on the UI thread; the percentage is truncated, e.g. 37.9 becomes 37. When the
        /// worker is not busy, as inside RunWorkerCompleted where IsBusy is already false, the
        /// properties are set directly.
        /// </summary>
        private void ProgressReporter(double pct, object desc)
        {
            if (worker.IsBusy)
            {
                worker.ReportProgress((int)pct, desc.ToString());
                return;
            }

            // no need to bubble up from background thread
            // set "immediate"
            CurrentProgress = (int)pct;
            CurrentProgressDescription = (string)desc;
        }

        /// <summary>
        /// This overload is the one attached to the ProgressUpdate events of EasyPDFMethods and
        /// PDFfiles.
        /// </summary>
        private void ProgressReporter(EasyProgressReport easyProgressReport)
        {
            ProgressReporter(easyProgressReport.ProgressPercent, easyProgressReport.GetProgressBarMessage());
        }

        /// <summary>
        /// Runs on the UI thread, raised by ReportProgress.
        /// </summary>
        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            CurrentProgress = e.ProgressPercentage;
            CurrentProgressDescription = e.UserState.ToString();
        }

        public int CurrentProgress
        {
            get => currentProgress;
            private set
            {
                // Setting the same value again changes nothing, including the taskbar state.
                if (currentProgress != value)
                {
                    // Zero while running shows an indeterminate taskbar bar; any other value shows
                    // a normal bar filled by value / 100, e.g. 45 gives 0.45.
                    if (value == 0 && worker.IsBusy)
                    {
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
                    }
                    else
                    {
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Normal;
                    }
                    currentProgress = value;
                    OnPropertyChanged("CurrentProgress");
                    MainWindow.AppWindow.TaskbarItemProgressValue = (double)value / 100.0;
                }
            }
        }

        public string CurrentProgressDescription
        {
            get => currentProgressDescription;
            private set
            {
                if (currentProgressDescription != value)
                {
                    currentProgressDescription = value;
                    OnPropertyChanged("CurrentProgressDescription");
                }
            }
        }

        /// <summary>
        /// Åbn en dialog til at vælge filer med knappen.
        /// </summary>
        private async void ChoosePDFsDialog()
        {
            // Gives null when no files are chosen, and then nothing changes.
            string[] files = Toolbox.ChoosePDFsDialog();
            if (files != null)
            {
                // The files are added on a background task, and the Britetro reference is reset
                // afterwards because the list no longer matches that queue.
                await AddFilestoCollectionAsync(files).ConfigureAwait(false);
                // ConfigureAwait(false) lets this line run on a pool thread after the await.
                sendersReference = null; // Nulstil filkø i Britetro hvis der vælges nye filer herinde
            }
        }

        public void ForceUpdateProperty(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }
        #region IDropTarget Methods
        /// <summary>
        /// Also hooked to the list in both constructors; a Move only reorders files, so the page
        /// total and summary stay the same.
        /// </summary>
        public void ContentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // No need to update if it's just moving files for drag & drop
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                ForceUpdateProperty("MultiNumberOfPages");
                ForceUpdateProperty("MultiSummary");
            }
        }

        void IDropTarget.DragEnter(IDropInfo dropInfo)
        {
        }

        void IDropTarget.DragLeave(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Always shows an insert marker. External file drops and virtual-file drops are offered as
        /// Copy, data that is not an IDataObject, such as reordering list items, as Move, and
        /// anything else is refused.
        /// </summary>
        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;

            var o = dropInfo.Data as IDataObject;
            if (o != null && (o.GetDataPresent(DataFormats.FileDrop) || o.GetDataPresent("FileGroupDescriptor")))
            {
                dropInfo.Effects = DragDropEffects.Copy;
            }
            else if (o == null)
            {
                dropInfo.Effects = DragDropEffects.Move;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Handles three cases: a plain file drop list, virtual files given as FileGroupDescriptor
        /// names plus FileContents streams, and an in-list reorder handed to the drag-drop library.
        /// </summary>
        async void IDropTarget.Drop(IDropInfo dropInfo)
        {
            var o = dropInfo.Data as DataObject;
            if (o != null && o.ContainsFileDropList())
            {
                dropInfo.Effects = DragDropEffects.Copy;

                // The add is awaited, so a failure reaches the application's error handler; the
                // drop still returns at once while the files load.
                await HandleDropActionAsync(dropInfo, o.GetFileDropList());
            }
            else if (o != null && o.GetDataPresent("FileGroupDescriptor"))
            {
                dropInfo.Effects = DragDropEffects.Copy;


                // The name array and the content array are read from the same drop and are matched
                // by index m.
                var outlookData = new OutlookDataObject(o);

                string[] filenames = (string[])outlookData.GetData("FileGroupDescriptor");
                MemoryStream[] fileContents = (MemoryStream[])outlookData.GetData("FileContents", true);

                for (var m = 0; m < filenames.Length; m++)
                {
                    string filename = filenames[m];
                    // the test below will make drops of non pdf attachments fail silently
                    if (Path.GetExtension(filename.ToString()).ToLower() != ".pdf" && !FileToPDF.IsFileConvertable(filename))
                    {
                        // Well, outlook datastructure can't be other file type, so let's just abort
                        return;
                    }

                    var appTempFolder = Configuration.appTempFolder;

                    // Each invalid character becomes "_", e.g. "a:b.pdf" becomes "a_b.pdf".
                    if (filename.ToString().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        // Clean up file name
                        foreach (char badchar in Path.GetInvalidFileNameChars())
                        {
                            filename = filename.Replace(badchar.ToString(), "_");
                        }
                    }

                    // Every attachment goes into the app temp folder under its own name, and
                    // FileMode.Create overwrites an existing file with that name.
                    var theFile = Path.Combine(appTempFolder, filename);
                    MemoryStream ms = fileContents[m];

                    // The whole stream is copied into a byte array and written out; the length is
                    // cast to int.
                    byte[] fileBytes = new byte[ms.Length];
                    ms.Position = 0;
                    await ms.ReadAsync(fileBytes, 0, (int)ms.Length);

                    var fs = new FileStream(theFile, FileMode.Create);
                    await fs.WriteAsync(fileBytes, 0, fileBytes.Length);
                    fs.Close();
                    ms.Close();

                    FileInfo fi = new FileInfo(theFile);

                    // we opted to do this after each drop has completed, instead of doing it at the end
                    if (fi.Exists)
                    {
                        StringCollection tmp = new StringCollection
                        {
                            fi.FullName
                        }; // we are expecting StringCollection since that is a FileDropList; so mimic it
                        await HandleDropActionAsync(dropInfo, tmp);
                    }
                }
            }
            else if (o == null)
            {
                // Reordering inside the list is left to the library's default handler, which moves
                // the item and raises a Move change.
                GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.Drop(dropInfo);
            }
        }

        /// <summary>
        /// p must be a StringCollection; its paths are copied into an array and inserted at the
        /// drop index.
        /// </summary>
        private async Task HandleDropActionAsync(IDropInfo dropInfo, object p)
        {
            string[] filenames = new String[(p as StringCollection).Count];
            (p as StringCollection).CopyTo(filenames, 0);

            await AddFilestoCollectionAsync(filenames, dropInfo.InsertIndex);
        }

        /// <summary>
        /// A position of -1, the default, appends to the end of the list.
        /// </summary>
        public async Task AddFilestoCollectionAsync(string[] files, int position = -1)
        {
            IsLoadingFiles = true;
            // Conversion and unzipping can be slow, so they run off the UI thread. IsLoadingFiles
            // covers the whole add, and is cleared also when it fails.
            try
            {
                // The helper runs on a pool thread and puts each insert on the UI dispatcher; an
                // exception from it reaches the caller through this await, after the finally
                // block.
                await Task.Run(() =>
                {
                    _addfileshelper(files, position);
                });
            }
            finally
            {
                IsLoadingFiles = false;
            }
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Add files synchronously to the observable collection. This will force a GUI lockup.
        /// </summary>
        /// <param name="files">string[] of file paths</param>
        /// <param name="position">insert at this position in the observable collection</param>
        public void AddFilestoCollection(string[] files, int position = -1)
        {
            // Runs on the calling thread; from the UI thread the dispatcher calls in the helper
            // run at once.
            _addfileshelper(files, position);
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Expands the given paths into a list of PDF paths, then inserts them in order starting at
        /// position.
        /// </summary>
        private void _addfileshelper(string[] files, int position)
        {
            if (position < 0) // if insert index is empty, we insert at the end
            {
                position = PDFFiles.Count;
            }

            List<string> filenames = new List<string>();

            foreach (string file in files)
            {
                // Paths that do not exist are skipped here; a folder adds its files below.
                if (!File.Exists(file) && !Directory.Exists(file)) continue;

                // A zip is checked before the folder case; it is unpacked and every file found
                // below the extracted folder is added as returned, with no extension check here.
                if (Path.GetExtension(file).ToLower() == ".zip")
                {
                    string folder = Toolbox.UnZipToPath(file);
                    if (folder != null && Directory.Exists(folder))
                    {
                        filenames.AddRange(Toolbox.GetFilesInFolderAndSubFolders(folder));
                    }
                }
                else if (Directory.Exists(file))
                {
                    // A folder adds every file returned for it and its subfolders, again with no
                    // extension check here.
                    filenames.AddRange(Toolbox.GetFilesInFolderAndSubFolders(file));
                }
                else if (Path.GetExtension(file).ToLower() == ".pdf")
                {
                    filenames.Add(file);
                }
                else if (FileToPDF.IsFileConvertable(file))
                {
                    try
                    {
                        // The converted file is moved into a new random folder under the app temp
                        // folder and given the source's base name, e.g. "Letter.docx" becomes
                        // "Letter.pdf" there, so two sources with the same base name do not
                        // collide.
                        string tmpconv = FileToPDF.ConvertFileToPDF(file);
                        // NOT return value, check if the file exists
                        if (!File.Exists(tmpconv))
                        {
                            continue; // conversion failed? Silently swallow
                        }

                        string tmpfolder = Path.Combine(Configuration.appTempFolder, Path.GetRandomFileName());
                        if (!Directory.Exists(tmpfolder))
                        {
                            Directory.CreateDirectory(tmpfolder);
                        }
                        var tmpconv2 = Path.Combine(tmpfolder, Path.GetFileNameWithoutExtension(file) + ".pdf");

                        File.Move(tmpconv, tmpconv2);
                        filenames.Add(tmpconv2);
                    }
                    catch (Exception ex)
                    {
                        // A failed conversion is reported and that file is skipped; the remaining
                        // files are still processed.
                        CommunicationService.submitErrorReport(ex);
                        // Swallow!
                    }
                }
            }

            // concat list
            foreach (string file in filenames)
            {
                // Each entry gets its name without extension, and OCR is turned off for it.
                var tmpFile = new PDFfile
                {
                    OriginalFullPathName = file,
                    OriginalFileName = Path.GetFileNameWithoutExtension(file),
                    MustOCRScan = false
                };

                // Invoke is synchronous, so each insert, and the position++ inside it, finishes
                // before the next file; e.g. with two files already listed and position -1, new
                // files a and b land at indexes 2 and 3.
                Application.Current.Dispatcher.Invoke(() => PDFFiles.Insert(position++, tmpFile));
            }
        }

        public void DropHint(IDropHintInfo dropHintInfo)
        {
        }
        #endregion

        /// <summary>
        /// DoWork maps these values to the two bookmark flags of Merge; ImportOld is the default.
        /// </summary>
        public enum bookmarkhandlingenum
        {
            DeleteOldAddNew = 0,
            ImportOld = 1,
            DeleteAll = 2
        }

    }
}
