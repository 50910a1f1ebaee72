/*
 * Backs a multi-file PDF screen: a list of PDFfile entries plus one shared PDFfile whose stamp,
 * page-number, OCR and second-line settings the bound properties read and write. Files enter
 * through _addfileshelper from the dialog, drag-and-drop or conversion, and
 * ContentCollectionChanged hooks per-file callbacks that keep the three "all selected" flags in
 * step. ProcessPDFCommand starts or cancels a BackgroundWorker whose DoWork picks each file's
 * destination, runs OCR and EasyPDFMethods.ProcessPDF, then uploads staged files or opens
 * Explorer. Progress reaches CurrentProgress and the taskbar through ProgressReporter, and
 * RunWorkerCompleted reports the outcome and re-evaluates the commands.
 */
using EasyPDF;
using EasyPDF.Reporting;
using GongSolutions.Wpf.DragDrop;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.InterProcessCommunication;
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

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// Acts as the GongSolutions drop target for the file list: dropped files are added at the drop
    /// position, and items dragged within the list go to the library's default handler.
    /// </summary>
    class PDFMultiViewModel : PDFBaseViewModel, IDropTarget
    {
        /// <summary>
        /// Shared settings holder, created only by the parameterless constructor. The stamp,
        /// page-number, OCR and annex properties read and write it directly, while DoWork copies
        /// only its SecondLine and OCRLanguage onto each file; the per-file flags are set when
        /// files are added or through the "all selected" properties.
        /// </summary>
        readonly PDFfile commonFileInfo;
        /// <summary>
        /// Backing list; each constructor attaches ContentCollectionChanged to the instance it
        /// stores here, and DoWork walks a snapshot of it.
        /// </summary>
        PDFfiles pdfFiles;

        #region Commands
        public ICommand ProcessPDFCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ChoosePDFsCommand { get; private set; }

        /// <summary>
        /// Re-queries the CanExecute of all three commands, which depend on worker.IsBusy and the
        /// file count; RunWorkerCompleted calls it after a run. Each command must be a
        /// DelegateCommand, or the cast throws InvalidCastException.
        /// </summary>
        public void InvalidateCommands()
        {
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFsCommand).RaiseCanExecuteChanged();
        }


        #endregion

        internal Configuration config { get { return Configuration.Instance; } }

        /// <summary>
        /// Turning this on sets the destination to "britetro". Turning it off falls back to
        /// "subfolder" only when "britetro" was chosen, so any other destination the user picked
        /// stays as it was.
        /// </summary>
        public override bool SaveToBritetro
        {
            get => _savetobritetro;
            set
            {
                _savetobritetro = value;

                NotifyPropertyChanged("SaveToBritetro");

                if (_savetobritetro)
                {
                    BulkDestionationEnum = "britetro";
                }
                else if (BulkDestionationEnum == "britetro")
                {
                    BulkDestionationEnum = "subfolder";
                }

                NotifyPropertyChanged("BulkDestionationEnum");
            }
        }

        /// <summary>
        /// Read from the configuration on every get; this class raises no change notice for it, so
        /// bindings see a new value only when they read it again.
        /// </summary>
        public bool OCREnabled => Configuration.Instance.OCREnabled;

        public bool CriminalLaw
        {
            get
            {
                // A missing or unparsable "criminallaw" setting yields false. bool.TryParse
                // ignores case and surrounding white space, so " TRUE " turns it on. While this is
                // false, the CriminalAct and CriminalActNumber setters do nothing.
                return bool.TryParse(Configuration.Instance.getConfiguration("criminallaw"), out bool value) && value;
            }
        }

        PDFfile _SelectedItem;
        /// <summary>
        /// While the worker runs, the selection callbacks set this to the file whose OCR, stamp or
        /// page-number flag just changed.
        /// </summary>
        public PDFfile SelectedItem
        {
            get { return _SelectedItem; }
            set
            {
                _SelectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public PDFfiles PDFFiles
        {
            get { return pdfFiles; }
            set
            {
                // Only a different instance raises the notices: the two derived summaries, and the
                // process command's CanExecute, which depends on the file count.
                if (!ReferenceEquals(pdfFiles, value))
                {
                    pdfFiles = value;
                    OnPropertyChanged("PDFFiles");
                    OnPropertyChanged("MultiNumberOfPages");
                    OnPropertyChanged("MultiSummary");
                    ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Recomputed on every read by summing PageCount over the list: files of 2, 5 and 10 pages
        /// give 17, and an empty list gives 0. ContentCollectionChanged raises its notice on every
        /// change except a move.
        /// </summary>
        public int MultiNumberOfPages
        {
            get
            {
                int pagecount = 0;
                foreach (PDFfile file in PDFFiles)
                {
                    pagecount += file.PageCount;
                }
                return pagecount;
            }
        }

        public string MultiSummary
        {
            // An empty list gives an empty string; otherwise the resource format receives the file
            // count as {0} and the page total as {1}, for example 3 and 17.
            get => PDFFiles.Count > 0 ? string.Format(Resources.Resources.DocumentPagesSummary, PDFFiles.Count, MultiNumberOfPages) : "";
        }

        public bool MergeCollection { get; set; }
        /// <summary>
        /// Neither flag raises a change notice. BulkProcessing decides whether DoWork processes
        /// anything, how EnableProcessButton treats a running worker, whether the button label is
        /// swapped, and whether added files get annex and flag defaults.
        /// </summary>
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

        /// <summary>
        /// Starts as the backup folder name, matching the initial destination below, so the two
        /// agree before the user chooses anything.
        /// </summary>
        private string _bulkDestinationSuffix = Resources.Resources.MultiDefaultSubfolderBackup;

        private string _bulkDestionationEnum = "overrideoriginalwithbackup";


        /// <summary>
        /// Known values are "subfolder", "overrideoriginalwithbackup" and "britetro". Only the
        /// first two reset BulkDestinationSuffix, so any folder name the user typed is replaced
        /// when switching to them, and kept when switching to "britetro".
        /// </summary>
        public string BulkDestionationEnum
        {
            get => _bulkDestionationEnum;
            set
            {
                _bulkDestionationEnum = value;
                // Unrecognised values, "britetro" among them, leave the suffix as it was.
                switch (_bulkDestionationEnum)
                {
                    case "subfolder":
                        BulkDestinationSuffix = Resources.Resources.MultiDefaultSubfolderSave;
                        break;
                    case "overrideoriginalwithbackup":
                        BulkDestinationSuffix = Resources.Resources.MultiDefaultSubfolderBackup;
                        break;
                }

                NotifyPropertyChanged("BulkDestionationEnum");
            }
        }

        public string OriginalFullPathName
        {
            get { return commonFileInfo.OriginalFullPathName; }
            set
            {
                // A new path also sets OriginalFileName to its last segment, so "docs\a.pdf" gives
                // "a.pdf". An unchanged path leaves both values untouched.
                if (commonFileInfo.OriginalFullPathName != value)
                {
                    commonFileInfo.OriginalFullPathName = value;
                    OnPropertyChanged("OriginalFullPathName");
                    OriginalFileName = Path.GetFileName(value);
                }
            }
        }

        public string OriginalFileName
        {
            get { return commonFileInfo.OriginalFileName; }
            set
            {
                if (commonFileInfo.OriginalFileName != value)
                {
                    commonFileInfo.OriginalFileName = value;
                    OnPropertyChanged("OriginalFileName");
                }
            }
        }

        #region Stamp
        public bool InsertStamp
        {
            get { return commonFileInfo.MustApplyStamp; }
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
            get { return commonFileInfo.AnnexNumber; }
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
            get
            {
                // A null line shows the default from resources but is not written back, so
                // commonFileInfo.AnnexLine stays null until something sets it.
                if (commonFileInfo.AnnexLine == null)
                    return Resources.Resources.DefaultFirstline;
                else
                    return commonFileInfo.AnnexLine;
            }
            set
            {
                if (commonFileInfo.AnnexLine != value)
                {
                    commonFileInfo.AnnexLine = value;
                    OnPropertyChanged("AnnexLine");
                }
            }
        }

        IList<string> annexlines;
        public IList<string> Annexlines
        {
            get
            {
                // Built once, on first read: the default first line, then "Exhibit" and "Appendix"
                // only if the default is not already one of them, so the list holds no duplicates.
                // A list assigned through the setter replaces it as it stands.
                if (annexlines == null)
                {
                    annexlines = new List<string>();
                    annexlines.Add(Resources.Resources.DefaultFirstline);
                    if (!annexlines.Contains("Exhibit"))
                        annexlines.Add("Exhibit");
                    if (!annexlines.Contains("Appendix"))
                        annexlines.Add("Appendix");
                }
                return annexlines;
            }
            set
            {
                annexlines = value;
                OnPropertyChanged("Annexlines");
            }
        }

        public string SecondLine
        {
            get
            {
                return commonFileInfo.SecondLine;
            }
            set
            {
                if (commonFileInfo.SecondLine != value)
                {
                    commonFileInfo.SecondLine = value;
                    OnPropertyChanged("SecondLine");
                }
            }
        }
        /// <summary>
        /// Served from the configuration; Configuration_PropertyChanged raises the notice when the
        /// configured list changes.
        /// </summary>
        public IList<string> Secondlines => config.SecondLines;

        public string CriminalAct
        {
            get => _criminalact;
            set
            {
                // Ignored unless CriminalLaw is on, so the getter keeps its old value. On a
                // change, SecondLine is rebuilt from both fields: act "Forhold" and number "2"
                // give { "criminalact": "Forhold", "criminalactnumber": "2" }.
                if (CriminalLaw && _criminalact != value)
                {
                    _criminalact = value;
                    SecondLine = "{ \"criminalact\": \"" + _criminalact + "\", \"criminalactnumber\": \"" + _criminalactnumber + "\" }";
                    NotifyPropertyChanged("CriminalAct");
                }
            }
        }
        /// <summary>
        /// These defaults reach SecondLine only after one of the two setters changes a value; until
        /// then SecondLine keeps the configured default.
        /// </summary>
        string _criminalact = "Forhold";

        public string CriminalActNumber
        {
            get => _criminalactnumber;
            set
            {
                // Same rule as CriminalAct: ignored unless CriminalLaw is on, and on a change the
                // whole SecondLine text is rebuilt with the current act, so both setters write the
                // same two-field form.
                if (CriminalLaw && _criminalactnumber != value)
                {
                    _criminalactnumber = value;
                    SecondLine = "{ \"criminalact\": \"" + _criminalact + "\", \"criminalactnumber\": \"" + _criminalactnumber + "\" }";
                    NotifyPropertyChanged("CriminalActNumber");
                }
            }
        }
        string _criminalactnumber = "1";



        public float MarginRight
        {
            get
            {
                return commonFileInfo.StampMarginRight;
            }
            set
            {
                if (commonFileInfo.StampMarginRight != value)
                {
                    commonFileInfo.StampMarginRight = value;
                    NotifyPropertyChanged("MarginRight");
                }
            }
        }

        public float MarginTop
        {
            get
            {
                return commonFileInfo.StampMarginTop;
            }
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

        #region PageNumbers

        public bool InsertPageNumbers
        {
            get { return commonFileInfo.MustApplyPageNumbers; }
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
            get { return commonFileInfo.PageNumberFirst; }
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
            get { return commonFileInfo.PageNumberOffset; }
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
            get { return commonFileInfo.DoublePage; }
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
            get { return commonFileInfo.PageNumberVerticalAlignBottom; }
            set
            {
                if (commonFileInfo.PageNumberVerticalAlignBottom != value)
                {
                    commonFileInfo.PageNumberVerticalAlignBottom = value;
                    OnPropertyChanged("PlaceBottom");
                }
            }
        }


        #endregion

        #region OCR

        public bool PerformOCR
        {
            get { return commonFileInfo.MustOCRScan; }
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
            get
            {
                // A null value, or one shorter than three characters, is replaced with the
                // resource default. Reading therefore stores that default into commonFileInfo
                // without a change notice, and a two-letter value such as "ab" is overwritten on
                // the next read.
                if (commonFileInfo.OCRLanguage != null && commonFileInfo.OCRLanguage.Length >= 3)
                {
                    return commonFileInfo.OCRLanguage;
                }
                else
                {
                    return commonFileInfo.OCRLanguage = Properties.Resources.dsOCRLanguage;
                }
            }
            set
            {
                if (commonFileInfo.OCRLanguage != value)
                {
                    commonFileInfo.OCRLanguage = value;
                    OnPropertyChanged("OCRLang");
                }
            }
        }

        #endregion

        bool openOnSuccess;
        public bool OpenOnSuccess
        {
            get { return openOnSuccess; }
            set
            {
                if (openOnSuccess != value)
                {
                    openOnSuccess = value;
                    OnPropertyChanged("OpenOnSuccess");
                }
            }
        }

        bool doubleSided;
        public bool DoubleSided
        {
            get { return doubleSided; }
            set
            {
                if (doubleSided != value)
                {
                    doubleSided = value;
                    OnPropertyChanged("DoubleSided");
                    // Copies the new value into DoublePage, which writes commonFileInfo.
                    // DoublePage can still be changed on its own afterwards, so the two can
                    // differ.
                    DoublePage = value;
                }
            }
        }

        /// <summary>
        /// Defaults to true, so a new file in bulk mode gets a stamp unless OCR-all is on and this
        /// is off; see _addfileshelper.
        /// </summary>
        bool stampAllSelected = true;
        public bool StampAllSelected
        {
            get { return stampAllSelected; }
            set
            {
                if (stampAllSelected != value)
                {
                    // The field is updated before the files are changed, so
                    // OnStampSelectionChanged, which reads this field, sees the new state. Every
                    // file in the list gets the same value.
                    stampAllSelected = value;
                    OnPropertyChanged("StampAllSelected");
                    foreach (var f in PDFFiles)
                    {
                        f.MustApplyStamp = value;
                    }
                }
            }
        }
        bool ocrAllSelected = false;
        public bool OcrAllSelected
        {
            get { return ocrAllSelected; }
            set
            {
                if (ocrAllSelected != value)
                {
                    // Same pattern as StampAllSelected: the field is set first, then each file's
                    // MustOCRScan, then the notice. _addfileshelper also gives new files this
                    // value.
                    ocrAllSelected = value;
                    foreach (PDFfile f in PDFFiles)
                    {
                        f.MustOCRScan = value;
                    }
                    NotifyPropertyChanged("OcrAllSelected");
                }
            }
        }

        bool pagenumberAllSelected = false;
        public bool PagenumberAllSelected
        {
            get { return pagenumberAllSelected; }
            set
            {
                if (pagenumberAllSelected != value)
                {
                    // Pushes the value to each file's MustApplyPageNumbers; new files added in
                    // bulk mode take this value as well.
                    pagenumberAllSelected = value;
                    foreach (PDFfile f in PDFFiles)
                    {
                        f.MustApplyPageNumbers = value;
                    }
                    NotifyPropertyChanged("PagenumberAllSelected");
                }
            }
        }

        /// <summary>
        /// Takes over an existing list and the given commands only. The shared settings, the
        /// worker, ChoosePDFsCommand and the britetro command are created by the parameterless
        /// constructor alone.
        /// </summary>
        public PDFMultiViewModel(PDFfiles pdffiles, ICommand processPDFCommand, ICommand cancelCommand)
        {
            pdfFiles = pdffiles;
            pdfFiles.CollectionChanged += ContentCollectionChanged;

            ProcessPDFCommand = processPDFCommand;
            CancelCommand = cancelCommand;
        }

        readonly BackgroundWorker worker;
        /// <summary>
        /// Order matters here. commonFileInfo must exist before SecondLine is set, since that
        /// setter writes into it, and the worker must exist before the commands, whose CanExecute
        /// delegates read worker.IsBusy.
        /// </summary>
        public PDFMultiViewModel()
        {
            commonFileInfo = new PDFfile();
            pdfFiles = new PDFfiles();
            pdfFiles.CollectionChanged += ContentCollectionChanged;
            Configuration.Instance.PropertyChanged += Configuration_PropertyChanged;
            // Keeps the britetro command's enabled state in step with availability updates.
            BritetroCommunication.OnAvailabilityUpdate += BritetroCommunication_OnPing;

            SecondLine = config.DefaultSecondline;

            MergeCollection = false;
            BulkProcessing = true;
            OpenOnSuccess = true;

            worker = new BackgroundWorker();
            worker.DoWork += DoWork;
            worker.ProgressChanged += ProgressChanged;
            worker.RunWorkerCompleted += RunWorkerCompleted;
            // Both flags are needed: BackgroundWorker throws InvalidOperationException from
            // ReportProgress or CancelAsync when the matching flag is off.
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            // One command both starts and cancels. ToggleWorker checks IsBusy, and
            // EnableProcessButton keeps the command enabled during a bulk run so the same button
            // can cancel it.
            ProcessPDFCommand = new DelegateCommand(
                execute: o => { ToggleWorker(); },
                canexecute: o => { return EnableProcessButton(); }
                );
            // Cancel is available only while the worker runs, and choosing files only while it is
            // idle.
            CancelCommand = new DelegateCommand(
             execute: o => { worker.CancelAsync(); },
             canexecute: o => { return worker.IsBusy; }
             );
            ChoosePDFsCommand = new DelegateCommand(
               execute: o => { ChoosePDFsDialog(); },
               canexecute: o => { return !worker.IsBusy; }
               );

            // Asks britetro for files, passing the current sendersReference. The command is
            // enabled only while BritetroEnabled holds, and BritetroCommunication_OnPing
            // re-evaluates it.
            AskBritetroForFilesCommand = new DelegateCommand(
              execute: o => { BritetroCommunication.AskBritetroForFiles(EasyPDF.InterProcessCommunication.IPCFileAction.ReplaceInDMS, sendersReference); },
              canexecute: ce => { return BritetroEnabled; }
              );

            NotifyPropertyChanged("ChoosePDFsCommand");
            NotifyPropertyChanged("AskBritetroForFilesCommand");


        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Maps configuration changes onto this view model. A changed default second line
            // overwrites the current SecondLine and drops any line the user picked. Permanent
            // stamps are copied into commonFileInfo only, not into files already in the list.
            if (e.PropertyName == nameof(Configuration.SecondLines))
            {
                OnPropertyChanged("Secondlines");
            }
            else if (e.PropertyName == nameof(Configuration.DefaultSecondline))
            {
                SecondLine = config.DefaultSecondline;
            }
            else if (e.PropertyName == "Templates")
            {
                OnPropertyChanged("Templates");
            }
            else if (e.PropertyName == "PermanentStamps")
            {
                commonFileInfo.PermanentStamps = Configuration.Instance.PermanentStamps;
            }
        }

        #region Britetro

        /// <summary>
        /// Runs on every availability update, not only on pings: it refreshes BritetroEnabled and
        /// the command that depends on it.
        /// </summary>
        private void BritetroCommunication_OnPing(object sender, EventArgs e)
        {
            NotifyPropertyChanged("BritetroEnabled");

            ((DelegateCommand)AskBritetroForFilesCommand).RaiseCanExecuteChanged();
        }
        #endregion

        #region backgroundworker
        private void ToggleWorker()
        {
            // RunWorkerAsync sets IsBusy at once, so the CanExecute refresh at the end already
            // sees the new state. A press while busy only requests cancellation, and DoWork stops
            // after the current file.
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();

                if (BulkProcessing)
                {
                    // The label is set on a static view instance rather than through a binding,
                    // and only in bulk mode; RunWorkerCompleted puts the execute label back.
                    Views.PDFMultiView.MultiView.btnExecuteMulti.Content = Resources.Resources.UIButtonCancelProces;
                }
            }
            else
            {
                worker.CancelAsync();

                if (BulkProcessing)
                {
                    Views.PDFMultiView.MultiView.btnExecuteMulti.Content = Resources.Resources.UIButtonCancelling;
                }
            }

            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFsCommand).RaiseCanExecuteChanged();
        }

        private bool EnableProcessButton()
        {
            // Either way at least one file is needed. In bulk mode the button stays enabled while
            // running so it can cancel, and turns off once a cancel is pending; otherwise it is
            // off while running. Bulk, 3 files, running, no cancel yet gives true; after a press
            // requests the cancel, false.
            return BulkProcessing == true ? PDFFiles.Count > 0 && !worker.CancellationPending : PDFFiles.Count > 0 && !worker.IsBusy;
        }

        private bool IsRunning()
        {
            return this.worker.IsBusy;
        }

        int currentProgress = 0;
        public int CurrentProgress
        {
            get { return currentProgress; }
            private set
            {
                if (currentProgress != value)
                {
                    // Acts only on a change. Zero while running shows an indeterminate taskbar
                    // bar, and any other value, or zero when idle, shows a normal bar. The taskbar
                    // takes a fraction, so 45 becomes 0.45.
                    if (value == 0 && worker.IsBusy)
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
                    else
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Normal;

                    currentProgress = value;
                    OnPropertyChanged("CurrentProgress");

                    MainWindow.AppWindow.TaskbarItemProgressValue = (value / 100.0);
                }
            }
        }

        string currentProgressDescription = null;
        public string CurrentProgressDescription
        {
            get { return currentProgressDescription; }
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
        /// Runs on a pool thread. EasyPDFMethods reports progress through ProgressReporter, which
        /// routes it to the UI thread via ReportProgress, and it polls WorkerCancelPending to stop
        /// early. An empty list sets an error result and returns without cancelling. Only bulk mode
        /// processes files.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            EasyPDFMethods easyPDFMethods = new EasyPDFMethods();
            easyPDFMethods.ProgressUpdate += ProgressReporter;
            easyPDFMethods.delegateCancelPending = WorkerCancelPending;

            if (PDFFiles.Count < 1)
            {
                e.Result = Resources.Resources.StatusErrorNoFiles;
                return;
            }
            try
            {
                if (BulkProcessing)
                {
                    // last collects the first output path for the Explorer call after the loop,
                    // and the two britetro lists are filled in step, index for index.
                    string last = "";
                    var britetrofilenames = new List<string>();
                    var britetrooriginalfilenames = new List<string>();

                    // A copy is walked, so files dropped on the list during the run do not break it.
                    foreach (PDFfile file in pdfFiles.ToList())
                    {
                        // A file with no requested action, and Optimize null or false, is skipped
                        // before any folder, copy or path change is made for it.
                        if (!file.MustOCRScan && !file.MustApplyStamp && !file.MustApplyPageNumbers && file.Optimize != true)
                            continue;

                        if (BulkDestionationEnum == "subfolder")
                        {
                            string filename = Path.GetFileNameWithoutExtension(file.OriginalFullPathName);
                            if (file.MustApplyStamp)
                            {
                                // AnnexLine and AnnexNumber go into the pattern escaped, so they
                                // match as typed. The prefix is added only when the file name does
                                // not already start with that label. For example, "Exhibit 3 -
                                // report" gets no second prefix, and "report" becomes "Exhibit 3 -
                                // report.pdf".
                                var expr = @"^(\s?-?\s?" + System.Text.RegularExpressions.Regex.Escape(file.AnnexLine ?? "") + @"[\s_-]{0,3}?" + System.Text.RegularExpressions.Regex.Escape(file.AnnexNumber ?? "") + ")";
                                var checker = new System.Text.RegularExpressions.Regex(expr, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                                var thematch = checker.Match(filename);
                                if (!thematch.Success)
                                {
                                    filename = file.AnnexLine + " " + file.AnnexNumber + " - " + filename;
                                }

                            }
                            // Subfolder output always ends in .pdf and goes to a folder named
                            // BulkDestinationSuffix beside the original, so the original file is
                            // left as it was.
                            filename += ".pdf";
                            // The subfolder is created here, as the other branches create their folders.
                            file.SaveAsFilename = Path.Combine(Path.GetDirectoryName(file.OriginalFullPathName), BulkDestinationSuffix, filename);
                            Directory.CreateDirectory(Path.GetDirectoryName(file.SaveAsFilename));
                        }
                        else if (BulkDestionationEnum == "britetro")
                        {
                            // Staging folder for britetro. Output names come from
                            // OriginalFileName, the shown description, not from the path. A clash
                            // adds a counter: if "report.pdf" exists, "report (1).pdf" is tried
                            // next, then "report (2).pdf".
                            string folder2 = Path.Combine(Configuration.appTempFolder, "ToBritetro");
                            if (!Directory.Exists(folder2))
                            { Directory.CreateDirectory(folder2); }
                            string filename = Path.Combine(folder2, Path.GetFileNameWithoutExtension(file.OriginalFileName) + ".pdf");
                            int i = 1;
                            while (File.Exists(filename))
                            {
                                filename = Path.Combine(folder2, Path.GetFileNameWithoutExtension(file.OriginalFileName) + " (" + i.ToString() + ").pdf");
                                i++;
                            }
                            file.SaveAsFilename = filename;

                            britetrofilenames.Add(filename);
                            britetrooriginalfilenames.Add(file.OriginalFileName);
                        }
                        else
                        {
                            // This branch also takes any destination value other than the three
                            // named ones. Only "overrideoriginalwithbackup" makes a backup, and in
                            // every case the output replaces the original.
                            if (BulkDestionationEnum == "overrideoriginalwithbackup")
                            {
                                string backupfolder = Path.Combine(Path.GetDirectoryName(file.OriginalFullPathName), BulkDestinationSuffix);
                                if (!Directory.Exists(backupfolder))
                                { Directory.CreateDirectory(backupfolder); }
                                // The backup keeps the original name and extension: with suffix S,
                                // "docs\a.pdf" is copied to "docs\S\a.pdf", then to "docs\S\a
                                // (1).pdf", and so on.
                                var backupname = Path.Combine(backupfolder, Path.GetFileNameWithoutExtension(file.OriginalFullPathName) + Path.GetExtension(file.OriginalFullPathName));
                                int i = 1;
                                // Numbered the same way as above, so earlier backups are never
                                // overwritten. Without its backup the original is not overwritten:
                                // the file is left out, and the run ends showing the error.
                                while (File.Exists(backupname))
                                {
                                    backupname = Path.Combine(backupfolder, Path.GetFileNameWithoutExtension(file.OriginalFullPathName) + " (" + i.ToString() + ")" + Path.GetExtension(file.OriginalFullPathName));
                                    i++;
                                }
                                try
                                {
                                    File.Copy(file.OriginalFullPathName, backupname);
                                }
                                catch
                                {
                                    e.Result = Resources.Resources.StatusError;
                                    continue;
                                }
                            }

                            file.SaveAsFilename = file.OriginalFullPathName;
                        }

                        // Only the first file that gets this far sets last; skipped files, and
                        // files left out for want of a backup, never do.
                        if (last.Length == 0) last = file.SaveAsFilename;

                        // The shared second line and OCR language overwrite what each file
                        // received when it was added, so changes made after adding still apply.
                        file.SecondLine = commonFileInfo.SecondLine;
                        file.OCRLanguage = commonFileInfo.OCRLanguage;

                        if (file.MustOCRScan)
                        {
                            Sentry.SentrySdk.AddBreadcrumb("MultiView->Do->OCR-vector", "action");
                            PDFtronFile doc = null;
                            try
                            {
                                string tempfilename = Configuration.GetUniqTempFilename("pdf");
                                // Uses the file's password and OCRLang, whose getter fills in the
                                // default language when the stored one is missing or too short.
                                doc = new PDFtronFile(file.OriginalFullPathName, file.Password);
                                var pagesvector = doc.OCRVectors(OCRLang);

                                // When OCR returned pages, the result is saved to a temp file and
                                // the file is pointed at it, so ProcessPDF reads the OCR'd copy.
                                // SaveAsFilename was set above, so output still goes to the chosen
                                // destination. OriginalFullPathName keeps the temp path after the
                                // run.
                                if (pagesvector != null && pagesvector.Count > 0)
                                {
                                    doc.Save(tempfilename, false);
                                    // doc is set to null after closing, so the Close call below
                                    // does not run a second time.
                                    doc.Close(); doc = null;

                                    file.OriginalFullPathName = tempfilename;

                                    // MustOCRScan is cleared only when every page came back. A
                                    // 10-page file with 10 vectors drops the flag; with 4 vectors
                                    // the flag stays set when the file goes on to ProcessPDF.
                                    if (pagesvector.Count == file.PageCount)
                                        file.MustOCRScan = false;
                                }
                                doc?.Close();
                            }
                            catch (Exception ex)
                            {
                                // The document is closed also when OCR or the save fails.
                                doc?.Close();
                                // An OCR failure is reported but does not stop the run, and
                                // ProcessPDF still receives the file.
                                CommunicationService.submitErrorReport(ex, file);
                            }
                        }

                        easyPDFMethods.ProcessPDF(file);

                        // Cancellation is checked after each file is processed, so the current
                        // file finishes; on the break, that file keeps its flags.
                        if (worker.CancellationPending)
                            break;

                        // The flags are cleared after processing, so a second run skips this file
                        // at the check above unless its actions are chosen again.
                        file.MustOCRScan = false;
                        file.MustApplyStamp = false;
                        file.MustApplyPageNumbers = false;
                    }
                    OnPropertyChanged("PDFFiles");

                    // Runs after the loop whether the loop finished or stopped on cancel. Staged
                    // files are handed over only when both lists are non-empty and of equal
                    // length, and a failed hand-over sets the error result that completion shows.
                    if (BulkDestionationEnum == "britetro")
                    {
                        if ((britetrofilenames != null) && (britetrofilenames.Count > 0)
                            && (britetrooriginalfilenames != null) && (britetrooriginalfilenames.Count > 0)
                            && (britetrofilenames.Count == britetrooriginalfilenames.Count))
                        {
                            if (!BritetroCommunication.SaveToBritetro(britetrofilenames, britetrooriginalfilenames, sendersReference))
                            {
                                e.Result = Resources.Resources.StatusError;
                            }
                        }
                    }
                    else if ((last.Length > 4) && Directory.Exists(Path.GetDirectoryName(last)))
                    {
                        BusinessLogic.Toolbox.OpenExplorer(last);
                    }
                }
            }
            catch (Exception ex)
            {
                // The result is set and the exception rethrown, and BackgroundWorker passes it to
                // RunWorkerCompleted as e.Error. Reading e.Result there would then throw, so
                // RunWorkerCompleted checks Cancelled and Error first.
                e.Result = Resources.Resources.StatusError;
                throw ex;
            }

            if (worker.CancellationPending)
            {
                // Marks the run as cancelled, so RunWorkerCompleted takes the cancelled branch and
                // leaves e.Result unread.
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Runs on the UI thread after IsBusy has turned false, so its ProgressReporter calls set
        /// the progress properties directly. The cases are checked in the order cancelled, error,
        /// success, and only the success branch reads e.Result.
        /// </summary>
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (BulkProcessing)
            {
                Views.PDFMultiView.MultiView.btnExecuteMulti.Content = Resources.Resources.UIButtonExecute;
            }

            if (e.Cancelled)
            {
                ProgressReporter(100d, Resources.Resources.StatusCancelled);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
            }
            else if (e.Error != null)
            {
                // Exception types not listed below leave this empty, so only the generic prefix is
                // shown.
                string errMsg = "";
                // Each branch matches the error's type or any type derived from it, so a subclass
                // of IOException gets the file-in-use message too.
                if (e.Error is EasyPDFException)
                {
                    var easyPDFException = e.Error as EasyPDFException;
                    errMsg = easyPDFException.ErrorMsg;
                }
                else if (e.Error is OutOfMemoryException)
                {
                    var outOfMemoryException = e.Error as OutOfMemoryException;
                    errMsg = Resources.Resources.ErrorOutOfMemory;
                }
                else if (e.Error is IOException)
                {
                    errMsg = Resources.Resources.ErrorFileInUse;
                }

                ProgressReporter(100d, Resources.Resources.ErrorErrorOccured + " " + errMsg);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Error;


                try
                { CommunicationService.submitErrorReport(e.Error, PDFFiles[0]); }
                catch { }

            }
            else
            {
                // A file left out for want of its backup, or a failed upload of the staged files,
                // leaves StatusError as the result, which is shown instead of done.
                ProgressReporter(100d, Resources.Resources.StatusError.Equals(e.Result) ? e.Result : Resources.Resources.StatusDone);
                // When the window is not active, the taskbar keeps the state left by the last
                // progress update.
                if (MainWindow.AppWindow.IsActive == true)
                {
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
                }
            }
            InvalidateCommands();
        }

        /// <summary>
        /// Given to EasyPDFMethods as delegateCancelPending, so processing can poll for
        /// cancellation without a reference to the worker.
        /// </summary>
        private bool WorkerCancelPending()
        {
            return worker.CancellationPending;
        }

        /// <summary>
        /// While the worker runs, progress goes through ReportProgress, which truncates the
        /// percentage (45.9 becomes 45) and turns the description into text. When idle, as in
        /// RunWorkerCompleted, the properties are set directly, and desc must then be a string or
        /// the cast throws.
        /// </summary>
        private void ProgressReporter(double pct, object desc)
        {
            if (worker.IsBusy)
            {
                worker.ReportProgress((int)pct, desc.ToString());
            }
            else
            {
                CurrentProgress = (int)pct;
                CurrentProgressDescription = (string)desc;
            }
        }

        /// <summary>
        /// Adapter for EasyPDFMethods.ProgressUpdate: the report's percentage and message take the
        /// same path as any other update.
        /// </summary>
        private void ProgressReporter(EasyProgressReport easyProgressReport)
        {
            ProgressReporter(easyProgressReport.ProgressPercent, easyProgressReport.GetProgressBarMessage());
        }

        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Raised on the thread that started the worker; UserState is the text ProgressReporter
            // passed in.
            CurrentProgress = e.ProgressPercentage;
            CurrentProgressDescription = e.UserState.ToString();
        }
        #endregion

        #region Choose Files

        private async void ChoosePDFsDialog()
        {
            // A null result, such as a cancelled dialog, adds nothing. After adding,
            // sendersReference is cleared; the britetro request and upload both pass that value
            // along.
            string[] files = BusinessLogic.Toolbox.ChoosePDFsDialog();
            if (files != null)
            {
                await AddFilestoCollectionAsync(files).ConfigureAwait(false);
                sendersReference = null;
            }
        }
        #endregion

        public void ContentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Add, remove, replace and reset change the totals, but a move does not, so the
            // derived totals are refreshed for every action except moves.
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                ForceUpdateProperty("MultiNumberOfPages");
                ForceUpdateProperty("MultiSummary");
            }


            // Only new items are wired up, and each then reports its own flag changes to the
            // handlers below. A reset carries no new items, so nothing is hooked then.
            if (e.NewItems != null)
            {
                foreach (PDFfile pdff in e.NewItems)
                {
                    pdff.OnOcrSelectionChanged = OnOcrSelectionChanged;
                    pdff.OnStampSelectionChanged = OnStampSelectionChanged;
                    pdff.OnPagenumberSelectionChanged = OnPagenumberSelectionChanged;
                }
            }
        }

        /// <summary>
        /// Keeps OcrAllSelected in step with the files. Unticking one file while the flag is on
        /// clears it; while the flag is off, it turns on once every file is ticked, as when the
        /// last unticked file of 3 is ticked. The field is set directly, so the setter's loop over
        /// all files does not run.
        /// </summary>
        private void OnOcrSelectionChanged(bool newValue, PDFfile pdff)
        {
            if (ocrAllSelected == true && newValue == false)
            {
                ocrAllSelected = false;
                OnPropertyChanged("OcrAllSelected");
            }
            else if (ocrAllSelected == false)
            {
                if (PDFFiles.All(p => p.MustOCRScan == true))
                {
                    ocrAllSelected = true;
                    OnPropertyChanged("OcrAllSelected");
                }
            }
            // During a run, the changed file becomes SelectedItem, provided it is still in the
            // list.
            if (worker.IsBusy && pdff != null && this.PDFFiles.Contains(pdff))
            {
                SelectedItem = pdff;
            }
        }

        private void OnStampSelectionChanged(bool newValue, PDFfile pdff)
        {
            // Same rule as OnOcrSelectionChanged, except the notice is raised on every call, even
            // with no change. _addfileshelper calls this for each new bulk file, so adding an
            // unstamped file clears StampAllSelected.
            if (stampAllSelected == true && newValue == false)
            {
                stampAllSelected = false;
            }
            else if (stampAllSelected == false)
            {
                if (PDFFiles.All(p => p.MustApplyStamp == true))
                {
                    stampAllSelected = true;
                }
            }
            OnPropertyChanged("StampAllSelected");
            if (worker.IsBusy && pdff != null && this.PDFFiles.Contains(pdff))
            {
                SelectedItem = pdff;
            }
        }

        private void OnPagenumberSelectionChanged(bool newValue, PDFfile pdff)
        {
            // Same as the stamp version, for page numbers. It is also called for each new bulk
            // file, so the flag reflects the combined list.
            if (pagenumberAllSelected == true && newValue == false)
            {
                pagenumberAllSelected = false;
            }
            else if (pagenumberAllSelected == false)
            {
                if (PDFFiles.All(p => p.MustApplyPageNumbers == true))
                {
                    pagenumberAllSelected = true;
                }
            }
            OnPropertyChanged("PagenumberAllSelected");
            if (worker.IsBusy && pdff != null && this.PDFFiles.Contains(pdff))
            {
                SelectedItem = pdff;
            }
        }

        /// <summary>
        /// Lets other code raise a change notice by name; ContentCollectionChanged uses it for the
        /// derived totals.
        /// </summary>
        public void ForceUpdateProperty(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        #region DragDrop
        void IDropTarget.DragEnter(IDropInfo dropInfo)
        {
        }

        void IDropTarget.DragLeave(IDropInfo dropInfo)
        {
        }

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            // Files from outside are copied in, shown by the Copy effect. Anything that is not an
            // IDataObject, such as items dragged within the list, shows as a move, and any other
            // data is refused.
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;

            IDataObject data = dropInfo.Data as IDataObject;

            if ((data != null) && (data.GetDataPresent(DataFormats.FileDrop)))
            {
                dropInfo.Effects = DragDropEffects.Copy;
            }
            else if (data == null)
            {
                dropInfo.Effects = DragDropEffects.Move;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            var data = dropInfo.Data as DataObject;
            // A file list is added at the drop position without waiting for it. Anything that is
            // not a DataObject goes to the default handler, and a DataObject without files is
            // ignored.
            if (data != null && data.ContainsFileDropList())
            {
                HandleDropActionAsync(dropInfo, data.GetFileDropList());
                return;
            }
            else if (data == null)
            {
                GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.Drop(dropInfo);
            }
        }


        public async Task AddFilestoCollectionAsync(string[] files, int position = -1, string[] filedescriptions = null)
        {
            // IsLoadingFiles stays true while _addfileshelper runs on a pool thread; in bulk mode
            // that helper inserts through the dispatcher. The process command is re-queried
            // afterwards, since the file count changed.
            IsLoadingFiles = true;
            await Task.Run(() => _addfileshelper(files, position, filedescriptions));
            IsLoadingFiles = false;
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Same work done on the caller's thread, without the loading flag.
        /// </summary>
        public void AddFilestoCollection(string[] files, int position = -1, string[] filedescriptions = null)
        {
            _addfileshelper(files, position, filedescriptions);
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
        }

        private void _addfileshelper(string[] files, int position, string[] filedescriptions = null)
        {
            // A negative position appends: with 4 files in the list, -1 becomes 4.
            if (position < 0)
            {
                position = PDFFiles.Count;
            }

            // Read once, so every file in this batch gets the same second line even if SecondLine
            // changes meanwhile.
            string secondline = SecondLine;

            for (int i = 0; i < files.Length; i++)
            {
                string filepath = files[i];

                // Missing paths are skipped without notice. Descriptions are matched by index, and
                // a missing description falls back to the file name.
                if (File.Exists(filepath))
                {
                    string filedescription;
                    if (filedescriptions != null && filedescriptions.Length > i)
                    {
                        filedescription = filedescriptions[i];
                    }
                    else
                    {
                        filedescription = Path.GetFileName(filepath);
                    }
                    // A convertible file is turned into a PDF and moved into a new random temp
                    // subfolder under its own name with .pdf, so a convertible "memo" file becomes
                    // "memo.pdf" there. An empty result skips the file. On an exception the
                    // original path stays, and the extension check below drops it unless it
                    // already names a PDF.
                    if (EasyPDF.Helpers.FileToPDF.IsFileConvertable(filepath))
                    {
                        try
                        {
                            string file = EasyPDF.Helpers.FileToPDF.ConvertFileToPDF(filepath, false, true, false);
                            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                            {
                                continue;
                            }
                            string appTemp = Path.Combine(Configuration.appTempFolder, Path.GetRandomFileName());
                            if (!Directory.Exists(appTemp))
                            {
                                Directory.CreateDirectory(appTemp);
                            }

                            string newPdfFile = Path.Combine(appTemp, Path.GetFileNameWithoutExtension(filepath) + ".pdf");
                            File.Move(file, newPdfFile);
                            filepath = newPdfFile;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The extension test ignores case, so ".PDF" is accepted.
                    if (Path.GetExtension(filepath).ToLower() == ".pdf")
                    {
                        if (!BulkProcessing)
                        {
                            // Outside bulk mode a file is inserted as it is, with OCR off and no
                            // annex data.
                            pdfFiles.Insert(position++, new PDFfile() { OriginalFullPathName = filepath, OriginalFileName = filedescription, MustOCRScan = false });
                        }
                        else
                        {
                            // The stamp is on unless OCR-all is on and stamp-all is off: OCR-all
                            // off gives true, and OCR-all on with stamp-all off gives false.
                            var mustapplyfilename = ocrAllSelected ? stampAllSelected : true;
                            string title, number;
                            // A description that AnalyseFileName recognises forces the stamp on,
                            // keeps the parsed number and swaps the title for the shared
                            // AnnexLine.
                            if (BusinessLogic.Toolbox.AnalyseFileName(filedescription, out title, out number))
                            {
                                mustapplyfilename = true;
                                title = AnnexLine;
                            }
                            else
                            {
                                // Otherwise the title, and the number IncrementNumber derives from
                                // it, come from the last file in the whole list, not from the one
                                // before the insert position. With an empty list, title and number
                                // keep whatever AnalyseFileName returned.
                                if (PDFFiles.Count > 0)
                                {
                                    title = PDFFiles[PDFFiles.Count - 1].AnnexLine;
                                    number = BusinessLogic.Toolbox.IncrementNumber(PDFFiles[PDFFiles.Count - 1].AnnexNumber);
                                }
                            }
                            var tmpFile = new PDFfile()
                            {
                                OriginalFullPathName = filepath,
                                OriginalFileName = filedescription,
                                MustOCRScan = ocrAllSelected,
                                MustApplyStamp = mustapplyfilename,
                                AnnexLine = title,
                                AnnexNumber = number,
                                SecondLine = secondline,
                                MustApplyPageNumbers = pagenumberAllSelected
                            };
                            // Insertion goes through the dispatcher because this can run on a pool
                            // thread, and CollectionChanged then wires up the new file's
                            // callbacks.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                pdfFiles.Insert(position, tmpFile);
                            }));
                            position++;
                            // Brings StampAllSelected and PagenumberAllSelected in line with the
                            // new file. OCR needs no call here, since the file already took
                            // OcrAllSelected.
                            OnStampSelectionChanged(mustapplyfilename, tmpFile);
                            OnPagenumberSelectionChanged(pagenumberAllSelected, tmpFile);
                        }
                    }
                }
            }
        }


        async private void HandleDropActionAsync(IDropInfo dropInfo, object p)
        {
            // GetFileDropList yields a StringCollection of paths, which is copied into an array
            // and added at the list's InsertIndex.
            string[] files = new string[(p as StringCollection).Count];
            (p as StringCollection).CopyTo(files, 0);

            await AddFilestoCollectionAsync(files, dropInfo.InsertIndex);
        }

        public void DropHint(IDropHintInfo dropHintInfo)
        {
        }




        #endregion

        /// <summary>
        /// Set to true and then false around each async add; the setter notifies on every
        /// assignment, even an unchanged one.
        /// </summary>
        bool _isloadingfiles = false;
        public bool IsLoadingFiles
        {
            get => _isloadingfiles;
            private set
            {
                _isloadingfiles = value;
                NotifyPropertyChanged("IsLoadingFiles");
            }
        }
    }
}
