using EasyPDF;
using EasyPDF.InterProcessCommunication;
using EasyPDF.Reporting;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.InterProcessCommunication;
using PDFPlusPlus.Resources;
using static PDFPlusPlus.Views.PDFRotateView;
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// "ViewModel" for the PDF Rotate Tab
    /// 
    /// This class handles all the PDF specific tasks and properties. Look here if you are searching
    /// for the business logic of the "Rotate" feature.
    /// 
    /// In addition the object instantiates a BackgroundWorker for multithreading ( = don't let freeze GUI as well
    /// as provide progress updates while rotating the pages, because this process takes some time for large PDF
    /// to complete).
    /// </summary>
    class PDFRotateViewModel : PDFBaseViewModel
    {
        private EasyPDF.PDFfile pdfFile;

        //Base class provides a config, but using a local reference, because it's more convenient here.
        private Configuration config = Configuration.Instance;

        //Backgroundworker provides asynchronous execution,
        //e.g. executes parts of code in a different thread
        //so user interface response is maintained and progress monitored.
        private readonly BackgroundWorker worker;

        private int currentProgress;
        private string currentProgressDescription;

        private string _pages = "1";
        private int _rotationangle = 90;

        public EasyPDF.PDFfile PdfFile { get { return pdfFile; } }

        public string OriginalFullPathName
        {
            get
            {
                return pdfFile.OriginalFullPathName;
            }
            set
            {
                // Changing the source resets the range and the page list to the whole file. For a
                // 12-page file this gives start 1, end 12 and Pages "1-12". A single-page file
                // gets "1".
                if (pdfFile.OriginalFullPathName != value) {
                    pdfFile.OriginalFullPathName = value;
                    OriginalFileName = Path.GetFileName(value);

                    OnPropertyChanged(nameof(OriginalFullPathName));
                    OnPropertyChanged(nameof(PageInformation));
                    OnPropertyChanged(nameof(PageCount));

                    //UX simplification: set the page range to whole file on updating the source file
                    this.PageRangeStart = 1;
                    this.PageRangeEnd = this.PageCount;
                    OnPropertyChanged(nameof(PageRangeStart));
                    OnPropertyChanged(nameof(PageRangeEnd));

                    // Pages is the text handed to RotatePages. A range written as "first-last"
                    // covers every page.
                    if (PageCount > 1) { this.Pages = "1-" + PageCount.ToString(); } else { this.Pages = "1"; }
                    OnPropertyChanged(nameof(Pages));

                    //Update Enabled/Disabled Status of Buttons
                    ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();


                    //Mark Taskbar as "none" in case the previous file has been processed with problems.
                    if (MainWindow.AppWindow != null)
                    //Doesn't exist sometimes at design-time
                    {
                        // Clears any error or progress state left on the taskbar by the previous
                        // file.
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
                    }
                }
            }
        }

        public string OriginalFileName
        {
            get
            {
                return pdfFile.OriginalFileName;
            }
            set
            {
                if (pdfFile.OriginalFileName != value)
                {
                    pdfFile.OriginalFileName = value;

                    OnPropertyChanged(nameof(OriginalFileName));
                }
            }
        }

        public int PageCount
        {
            get
            {
                return pdfFile.PageCount;
            }

        }

        public int PageRangeStart
        {
            get
            {
                // An unset or non-positive start counts as page 1.
                if (pdfFile.PageRangeStart <= 0) return 1;
                return pdfFile.PageRangeStart;
            }
            set
            {
                if (pdfFile.PageRangeStart != value)
                {
                    pdfFile.PageRangeStart = value;
                    OnPropertyChanged(nameof(PageRangeStart));
                    OnPropertyChanged(nameof(PageNumberOffset));
                }
            }
        }


        public int PageRangeEnd
        {
            get
            {
                // An unset or non-positive end counts as the last page, so the range falls back to
                // the whole file.
                if (pdfFile.PageRangeEnd <= 0) return PageCount;
                return pdfFile.PageRangeEnd;
            }
            set
            {
                if (pdfFile.PageRangeEnd != value)
                {
                    pdfFile.PageRangeEnd = value;
                    OnPropertyChanged(nameof(PageRangeEnd));
                    OnPropertyChanged(nameof(PageNumberOffset));
                }
            }
        }
        public string Pages
        {
            get { return _pages; }
            set
            {
                if (value != _pages)
                {
                    _pages = value;
                    OnPropertyChanged(nameof(Pages));
                }
            }
        }

        public int RotationAngle
        {
            get { return _rotationangle; }
            set
            {
                if (value != _rotationangle)
                {
                    _rotationangle = value;
                    OnPropertyChanged(nameof(RotationAngle));
                }
            }
        }


        private bool openOnSuccess;

        public bool OpenOnSuccess
        {
            get { return openOnSuccess; }
            set
            {
                if (openOnSuccess != value)
                {
                    openOnSuccess = value;
                    OnPropertyChanged(nameof(OpenOnSuccess));
                }
            }
        }


        /// <summary>
        /// This command executes the heavy lifting: rotating the PDF and saving (with multithreading)
        /// Follow the execution "ToggleWorker" to learn more about how the business logic part works.
        /// </summary>
        public ICommand ProcessPDFCommand { get; private set; }

        /// <summary>
        /// Cancel a currently running processing job.
        /// This will never work synchronously (e.g. when clicking on this button, the process will
        /// be stopped immediately) because it just informs the worker thread via the .CancelAsync()-method
        /// to cancel as soon as possible at the next checkpoint.
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Choose a new PDF-file to work on
        /// </summary>
        public ICommand ChoosePDFCommand { get; private set; }


        /// <summary>
        /// Reload the currently chosen PDF-file.
        /// </summary>
        public ICommand ReloadPDFCommand { get; private set; }



        /// <summary>
        /// One of two constructors: Just for faster design-time layout
        /// </summary>
        public PDFRotateViewModel(PDFfile pdffile, ICommand processPDFCommand, ICommand cancelCommand)
        {
            // Design-time constructor. It creates no worker and no other commands, so only the
            // passed-in commands and file are usable.
            pdfFile = pdffile;
            ProcessPDFCommand = processPDFCommand;
            CancelCommand = cancelCommand;
        }

        /// <summary>
        /// Default constructor. Ties in all the commands (e.g. fires the worker thread with the "ProcessPDFCommand") 
        /// and prepares initial states.
        /// </summary>
        public PDFRotateViewModel()
        {
            // Keeps BritetroEnabled and its command's enabled state in step with each availability
            // update.
            PDFPlusPlus.InterProcessCommunication.BritetroCommunication.OnAvailabilityUpdate += BritetroCommunication_OnPing;

            pdfFile = new EasyPDF.PDFfile();
            pdfFile.OriginalFileName = "";

            OpenOnSuccess = true;

            worker = new BackgroundWorker();
            worker.DoWork += DoWork;
            worker.ProgressChanged += ProgressChanged;
            worker.RunWorkerCompleted += RunWorkerCompleted;
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;


            // Every command's CanExecute reads the worker state. After the worker starts, stops or
            // is asked to cancel, RaiseCanExecuteChanged must be called or the buttons keep stale
            // states.
            ProcessPDFCommand = new DelegateCommand(
                o => { ToggleWorker(); },
                ce => EnableProcessButton());

            CancelCommand = new DelegateCommand(
                o => { this.worker.CancelAsync(); ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged(); },
                ce => IsRunning());

            ChoosePDFCommand = new DelegateCommand(
                o => { ChoosePDFDialog(); },
                ce => !IsRunning());

            ReloadPDFCommand = new DelegateCommand(
                o => { ReloadPDF(); },
                ce => !IsRunning());

            AskBritetroForFilesCommand = new DelegateCommand(
                o => { PDFPlusPlus.InterProcessCommunication.BritetroCommunication.AskBritetroForFiles(IPCFileAction.ReceiveNewSource, sendersReference); },
                ce => BritetroEnabled);


            checkCommandlineParameters();
        }

        private void BritetroCommunication_OnPing(object sender, EventArgs e)
        {
            this.NotifyPropertyChanged(nameof(BritetroEnabled));
            ((DelegateCommand)AskBritetroForFilesCommand).RaiseCanExecuteChanged();
        }

        private void checkCommandlineParameters()
        {
        }

        /// <summary>
        /// Replaces/resets the current file with the last saved one 
        /// because the user might want another rotation action
        /// </summary>
        private void ReloadPDF()
        {
            this.pdfFile.Reload();

            this.NotifyPropertyChanged(nameof(PageCount));
            this.NotifyPropertyChanged(nameof(PageRangeEnd));
            this.NotifyPropertyChanged(nameof(PageRangeStart));
            this.NotifyPropertyChanged(nameof(PageInformation));
        }



        /// <summary>
        /// Either start executing the main PDF-rotate-thread OR cancel it.
        /// The job is cancelled in a graceful manner though (not instantly), because
        /// backgroundworker provides precise event mechanism.
        /// </summary>
        private void ToggleWorker()
        {
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
                // The same button doubles as the cancel button while the worker runs.
                // RunWorkerCompleted sets its label back.
                RotateView.btnExecuteRotate.Content = PDFPlusPlus.Resources.Resources.UIButtonCancelProces;
            }
            else
            {
                worker.CancelAsync();
                RotateView.btnExecuteRotate.Content = PDFPlusPlus.Resources.Resources.UIButtonCancelling;
            }

            //Update Enabled/Disabled Status of Buttons
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFCommand).RaiseCanExecuteChanged();
        }


        /// <summary>
        /// Checks, if rotating is possible, e.g. is there any file selected / pending changes.
        /// Used to disable the corresponding button during rotation.
        /// </summary>
        /// <returns>True: Job can be executed, False: GUI button should be disabled</returns>
        private bool EnableProcessButton()
        {
            // Processing needs a path longer than four characters, and stays disabled once a
            // cancel has been requested until the worker finishes.
            return !worker.CancellationPending
                && this.OriginalFullPathName != null
                && this.OriginalFullPathName.Length > 4;
        }

        /// <summary>
        /// Checks, if a PDF Rotating Job is currently running.
        /// Used to disable the corresponding buttons (e.g. Cancel during rotation).
        /// </summary>
        /// <returns>True: active, job is running, can be cancelled from here; False: not running</returns>
        private bool IsRunning()
        {
            return worker.IsBusy;
        }

        /// <summary>
        /// Grand-daddy of the functionality: Rotate the pages as specified by the GUI,
        /// allow cancelling etc..
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            try { 
                // Runs on the worker thread. Progress goes through ProgressReporter, which routes
                // to ReportProgress while the worker is busy.
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
                ProgressReporter(0, "");


                string tmpFileName = EasyPDF.Configuration.GetUniqTempFilename();
                // If RotatePages returns false, nothing is saved and e.Result stays null.
                if (pdfFile.RotatePages(this.Pages, this.RotationAngle))
                {
                    // A cancel requested during rotation skips saving entirely. The check at the
                    // end then marks the run as cancelled.
                    if (!worker.CancellationPending)
                    {
                        string saveFile = null;
                        bool savedOnBritetro = false;


                        ProgressReporter(100, Resources.Resources.StatusSavingFile);
                        // The result is always written to a temporary file first. Both the
                        // Britetro hand-off and the dialog copy start from this finished file.
                        pdfFile.SaveAs(tmpFileName);

                        //Asking Britetro for Open-Command, wait for response.
                        //if connection is open or save-timeout exceeds either true or false is returned
                        if (SaveToBritetro && PDFPlusPlus.InterProcessCommunication.BritetroCommunication.SaveToBritetro(tmpFileName, pdfFile.OriginalFileName, sendersReference)) {
                            // A file handed to Britetro keeps the temporary path as its result and
                            // is not deleted below.
                            saveFile = tmpFileName;
                            savedOnBritetro = true;
                        }
                        else {
                            saveFile = saveDialog(pdfFile);
                            if (saveFile != null)
                            {
                                // Overwrites the target, which saveDialog may already have created
                                // as an empty file when testing write access.
                                System.IO.File.Copy(tmpFileName, saveFile, true);
                            }
                        }

                        //If a tmpFileName exist and it was copied to some different location/permanent file -> delete it
                        if (
                                tmpFileName != null &&
                                tmpFileName != saveFile &&
                                tmpFileName != pdfFile.OriginalFullPathName &&
                                System.IO.File.Exists(tmpFileName) &&
                                savedOnBritetro == false
                            )
                        {
                            File.Delete(tmpFileName);
                        }

                        e.Result = saveFile;

                        // Opening happens only for locally saved results.
                        if (OpenOnSuccess && savedOnBritetro == false) BusinessLogic.Toolbox.OpenFile(saveFile);
                    }
                }
            } catch (Exception) {
                // Rethrowing hands the exception to RunWorkerCompleted as e.Error, where it is
                // classified and reported.
                e.Result = Resources.Resources.StatusError;
                throw;
            } finally {
                // Runs on success, failure and cancel. The file object is disposed and its save
                // name cleared, and the range is re-announced because the bound values may change.
                pdfFile.Dispose();
                pdfFile.SaveAsFilename = null;
                OnPropertyChanged(nameof(PageRangeStart));
                OnPropertyChanged(nameof(PageRangeEnd));
            }
            // Set after the finally block, so a cancel that arrives during saving still reports as
            // cancelled, even though the file may have been written.
            if (worker.CancellationPending) e.Cancel = true;
        }


        /// <summary>
        /// Invoked when PDF rotaing finished = set properties and buttons accordingly.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RotateView.btnExecuteRotate.Content = PDFPlusPlus.Resources.Resources.UIButtonRotate;
            // Cancellation is checked before errors, so a cancelled run shows only the cancelled
            // status.
            if (e.Cancelled)
            {
                ProgressReporter(100, Resources.Resources.StatusCancelled);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
            }
            else if (e.Error != null)
            {
                string errorMsg = "";
                // The order of checks matters. A library error carries its own message. The other
                // two checks match their types and the types derived from them; any other error
                // leaves errorMsg empty and only the generic prefix is shown.
                if (e.Error is EasyPDF.EasyPDFException)
                {
                    EasyPDF.EasyPDFException easyError = e.Error as EasyPDF.EasyPDFException;
                    errorMsg = easyError.ErrorMsg;
                }
                else if (e.Error is System.OutOfMemoryException)
                {
                    errorMsg = Resources.Resources.ErrorOutOfMemory;
                }
                else if (e.Error is System.IO.IOException)
                {
                    errorMsg = Resources.Resources.ErrorFileInUse;
                }
                ProgressReporter(100, Resources.Resources.ErrorErrorOccured + " " + errorMsg);

                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Error;
                // A failure while sending the report is swallowed, so the error status already
                // shown stays in place.
                try
                {
                    CommunicationService.submitErrorReport(e.Error, pdfFile, nameof(RunWorkerCompleted), 390);
                }
                catch
                {
                }
            }
            else
            {
                ProgressReporter(100, Resources.Resources.StatusDone);
                // When the window is not active, the taskbar keeps its last progress state so the
                // finished job stays visible there.
                if (MainWindow.AppWindow.IsActive)
                {
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
                }
            }
            //Update Enabled/Disabled Status of Buttons
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFCommand).RaiseCanExecuteChanged();
        }


        /// <summary>
        /// Helper procedure to make status reports independent from a threading background 
        /// to simple report of status
        /// </summary>
        private void ProgressReporter(double pct, object desc)
        {
            // While the worker runs, updates must go through ReportProgress so ProgressChanged
            // applies them on the UI thread. Otherwise the properties are set directly.
            if (worker.IsBusy)
            {
                worker.ReportProgress((int)pct, desc.ToString());
            }
            else
            {
                CurrentProgress = (int)pct;
                // This direct path casts, so desc must be a string when the worker is not busy.
                CurrentProgressDescription = (string)desc;
            }
        }

        private void ProgressReporter(EasyProgressReport easyProgressReport)
        {
            ProgressReporter(easyProgressReport.ProgressPercent, easyProgressReport.GetProgressBarMessage());
        }


        /// <summary>
        /// For PDF jobs in background threaded work, this functions reports 
        /// whenever a Cancellation is requested. Used to avoid that background
        /// work continues after user wants to cancel.
        /// </summary>
        /// <returns>True - cancellation pending, False: not pending, can continue execution</returns>
        private bool WorkerCancelPending()
        {
            return worker.CancellationPending;
        }

        /// <summary>
        /// Invoked by worker-threads to update progress bars / info labels 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            CurrentProgress = e.ProgressPercentage;
            CurrentProgressDescription = e.UserState.ToString();
        }

        public int CurrentProgress
        {
            get { return currentProgress; }
            private set
            {
                if (currentProgress != value)
                {
                    // we set marqueeProgressBar to Indeterminate when progress is 0
                    if (value == 0 && worker.IsBusy) {
                        RotateView.ProgressBarStamp.IsIndeterminate = true;
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
                    }
                    else {
                        RotateView.ProgressBarStamp.IsIndeterminate = false;
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Normal;
                    }
                    currentProgress = value;
                    OnPropertyChanged(nameof(CurrentProgress));

                    //Windows 7/8/10 Taskbar - transition from 01-100%.
                    MainWindow.AppWindow.TaskbarItemProgressValue = (double)value/100;
                }
            }
        }

        public string CurrentProgressDescription
        {
            get { return currentProgressDescription; }
            private set
            {
                if (currentProgressDescription != value)
                {
                    currentProgressDescription = value;
                    OnPropertyChanged(nameof(CurrentProgressDescription));
                }
            }
        }

        private void ChoosePDFDialog()
        {
            string file = BusinessLogic.Toolbox.ChoosePDFDialog();
            if (file != null) {
                OriginalFullPathName = file;
                // A locally chosen file is no longer tied to a Britetro sender.
                sendersReference = null;
            }
        }

        public string saveDialog(PDFfile pdfFile)
        {
            string origFilenameOnly = Path.GetFileNameWithoutExtension(pdfFile.OriginalFullPathName);


            if (pdfFile.MustApplyStamp)                 // side effect "Stamp"
            {
                // Case-insensitive match of annex line and number at the start of the name, with
                // zero to three spaces, underscores or hyphens between them. With line "A" and
                // number "3", "a_3 report" matches, while "report A 3" does not and becomes "A 3 -
                // report A 3".
                string suggesteddStampPattern = @"^(" + Regex.Escape(pdfFile.AnnexLine) + @"[\s_-]{0,3}?" + Regex.Escape(pdfFile.AnnexNumber) + @")";

                Regex regex = new Regex(suggesteddStampPattern, RegexOptions.IgnoreCase);
                Match match = regex.Match(origFilenameOnly);
                if (!match.Success)
                {
                    //didn't start with "annexline" making it not to easy findable in file dialog, so preprend
                    origFilenameOnly = pdfFile.AnnexLine + " " + pdfFile.AnnexNumber + " - " + origFilenameOnly;
                }
            }
            else if (pdfFile.MustApplyPageNumbers)     // side effect "PageNumbers"
            {
                origFilenameOnly += "_pagenumber";
            }


            // The OCR suffix is added after the stamp or page-number changes. A page-numbered OCR
            // file gets "_pagenumber_ocr".
            if (pdfFile.MustOCRScan)                    //side effect "OCR"
            {
                origFilenameOnly += "_ocr";
            }

            // The extension is appended last, after all suffixes.
            origFilenameOnly += ".pdf";

            FileStream stream = null;
            do
            {
                // Loops until a file can be created, the dialog is cancelled (null), or the
                // original path is chosen.
                origFilenameOnly = BusinessLogic.Toolbox.SaveDialog(origFilenameOnly, ".pdf", "(*.pdf)|*.pdf");

                // Choosing the original path skips the creation test and returns it as is.
                if (origFilenameOnly == pdfFile.OriginalFullPathName) break;
                else if (origFilenameOnly != null)
                {
                    try
                    {
                        // File.Create creates or truncates the file. This probes write access
                        // before the real copy.
                        stream = (FileStream)File.Create(origFilenameOnly);
                    }
                    catch
                    {
                        System.Console.WriteLine("Could not get Stream for '" + origFilenameOnly + "'. Possibly in use");
                        System.Windows.MessageBox.Show("Could not get Stream for '" + origFilenameOnly + "'. Possibly in use");

                        // After a failed attempt, "_" is appended to the bare name as the next
                        // suggestion, so "report.pdf" becomes "report_.pdf".
                        origFilenameOnly = Path.GetFileNameWithoutExtension(origFilenameOnly) + "_.pdf";
                        continue;

                    }
                    break;
                }
            } while (origFilenameOnly != null);

            // The probe stream must be closed here or the later File.Copy over this path would
            // fail on the open handle.
            if (stream != null)
            {
                stream.Dispose();
                stream.Close();
            }

            return origFilenameOnly;
        }
    }
}
