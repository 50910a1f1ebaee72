/*
 * Runs a PDF redaction screen: picking a file starts a background scan, the user can add search
 * terms and inspect the marks, and processing then writes a redacted copy. Setting
 * OriginalFullPathName is the entry point. It resets the page range and SearchResults, then calls
 * PrepareRedactionCache, which queues two actions on extractTextMultiThreadQueue: one imports the
 * file's existing annotations into SearchResults, the other searches for CPR-number and e-mail
 * patterns. Find and inspect wait for that queue to finish, and all of them add to or read the
 * shared SearchResults and pdfTronFile. Processing runs on a BackgroundWorker. It marks every
 * result for redaction, saves to a temp file and moves that file to a path the user picks. Command
 * availability follows IsRunning, which combines worker.IsBusy with the WorkInProgress flag.
 */
using EasyPDF;
using EasyPDF.Helpers;
using EasyPDF.InterProcessCommunication;
using EasyPDF.Reporting;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Dialogs;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.InterProcessCommunication;
using PDFPlusPlus.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Windows.Input;
using System.Windows.Shell;
using Syncfusion.Pdf;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// The parameterless constructor wires the worker, all commands and the availability event. The
    /// three-argument constructor only stores the file and the two commands it is given.
    /// </summary>
    internal class PDFRedactViewModel : PDFBaseViewModel
    {
        /// <summary>
        /// Holds the path, display name and page range; the range properties read and write
        /// straight through it.
        /// </summary>
        private PDFfile pdfFile;
        /// <summary>
        /// Runs DoWork for processing; its IsBusy state feeds IsRunning and decides how
        /// ProgressReporter delivers progress.
        /// </summary>
        private readonly BackgroundWorker worker;
        private int currentProgress;
        private string currentProgressDescription;
        private Configuration config = Configuration.Instance as Configuration;
        private bool openOnSuccess;
        /// <summary>
        /// Search and marking engine for the current path. It is created lazily wherever it is
        /// null, and it is closed and disposed when the path changes, in Close and at the end of
        /// DoWork.
        /// </summary>
        private PDFtronFile pdfTronFile = null;


        public PDFfile PdfFile { get { return pdfFile; } }

        public string OriginalFullPathName
        {
            get { return pdfFile.OriginalFullPathName; }
            set
            {
                // Stops the running scan before the file it reads is closed or replaced.
                if (_cancellationTokenSrc != null) _cancellationTokenSrc.Cancel();
                if (extractTextMultiThreadQueue != null) extractTextMultiThreadQueue.EmptyAndStop();

                // A new path closes the old file and takes the new one; the same path only reloads
                // the current file.
                if (pdfFile.OriginalFullPathName != value)
                {
                    // Waits for queue threads to stop so none still reads pdfFile when Close runs.
                    if (extractTextMultiThreadQueue != null) extractTextMultiThreadQueue.StopAndWait();

                    pdfFile.Close();
                    pdfFile.OriginalFullPathName = value;
                    OriginalFileName = Path.GetFileName(value);
                }
                else
                    ReloadPDF();


                // The engine is rebuilt even for the same path, so marks held only in memory are
                // dropped and the file's saved annotations are read again by the scan.
                if (pdfTronFile != null)
                {
                    pdfTronFile.Close();
                    pdfTronFile.Dispose();
                }
                pdfTronFile = new PDFtronFile(value);
                // Clears hits from the previous file; PrepareRedactionCache fills the collection
                // again.
                SearchResults?.Clear();
                NotifyPropertyChanged("OriginalFullPathName");
                NotifyPropertyChanged("PageCount");
                NotifyPropertyChanged("NumberOfRedactionMarkings");
                NotifyPropertyChanged("FoundTerms");
                NotifyPropertyChanged("SearchResults");
                // Resets the range to the whole document, with PageCount now taken from the new
                // engine.
                PageRangeStart = 1;
                PageRangeEnd = PageCount;
                RaiseCanExecuteChangedForAllCommands();

                if (MainWindow.AppWindow != null)
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;

                // Must come last because the scan uses the new engine and the cleared
                // SearchResults.
                PrepareRedactionCache();
            }
        }

        public string OriginalFileName
        {
            get { return pdfFile.OriginalFileName; }
            set
            {
                if (pdfFile.OriginalFileName != value)
                {
                    pdfFile.OriginalFileName = value;
                    NotifyPropertyChanged("OriginalFileName");
                }
            }
        }
        /// <summary>
        /// Prefers the engine's count and falls back to pdfFile; gives 0 when neither reports any
        /// pages.
        /// </summary>
        public int PageCount
        {
            get
            {
                if (pdfTronFile != null && pdfTronFile.PageCount > 0)
                    return pdfTronFile.PageCount;
                if (pdfFile != null && pdfFile.PageCount > 0)
                    return pdfFile.PageCount;
                return 0;
            }
        }
        public int PageRangeStart
        {
            // A stored start of 0 or below reads as page 1.
            get { return pdfFile.PageRangeStart <= 0 ? 1 : pdfFile.PageRangeStart; }
            set
            {
                if (pdfFile.PageRangeStart != value)
                {
                    pdfFile.PageRangeStart = value;
                    NotifyPropertyChanged("PageRangeStart");
                }
            }
        }
        public int PageRangeEnd
        {
            // A stored end of 0 or below reads as the last page, so for a 12-page file an unset
            // end reads 12.
            get { return pdfFile.PageRangeEnd <= 0 ? PageCount : pdfFile.PageRangeEnd; }
            set
            {
                if (pdfFile.PageRangeEnd != value)
                {
                    pdfFile.PageRangeEnd = value;
                    NotifyPropertyChanged("PageRangeEnd");
                }
            }
        }
        public bool OpenOnSuccess
        {
            get { return openOnSuccess; }
            set
            {
                if (openOnSuccess != value)
                {
                    openOnSuccess = value;
                    NotifyPropertyChanged("OpenOnSuccess");
                }
            }
        }

        private string _redactNeedle;
        /// <summary>
        /// The term typed for Find; FindNeedleAndMark passes it to FindAndMarkText as plain text,
        /// never as a regular expression.
        /// </summary>
        public string NeedleToRedact
        {
            get { return _redactNeedle; }
            set
            {
                _redactNeedle = value;
                NotifyPropertyChanged("NeedleToRedact");
            }
        }

        private string _overlaytext;
        public string OverlayText
        {
            get { return _overlaytext; }
            set
            {
                _overlaytext = value;
                NotifyPropertyChanged("OverlayText");
            }
        }

        /// <summary>
        /// FindAndMarkText maps only "black" and "white" (in any case) to a colour; any other value
        /// gives no overlay colour.
        /// </summary>
        private string _overlaycolor = "black";
        public string OverlayColor
        {
            get { return _overlaycolor; }
            set
            {
                _overlaycolor = value;
                NotifyPropertyChanged("OverlayColor");
            }
        }

        private ObservableCollection<string> _historyOfNeedles;
        public ObservableCollection<string> HistoryOfNeedles
        {
            get
            {
                if (_historyOfNeedles == null)
                    _historyOfNeedles = new ObservableCollection<string>();
                return _historyOfNeedles;
            }
        }

        /// <summary>
        /// The count is kept by SearchResults, so callers re-raise this property after each search
        /// or scan that changes it.
        /// </summary>
        public int NumberOfRedactionMarkings
        {
            get { return SearchResults.NumberOfRedactionsMarked; }
        }

        /// <summary>
        /// Builds a new list on every read, one FoundTerm per string from GetFoundTerms, each bound
        /// to the current SearchResults. It gives an empty list, never null, when there are no
        /// results.
        /// </summary>
        public List<FoundTerm> FoundTerms
        {
            get
            {
                if (SearchResults != null && SearchResults.Count > 0)
                {
                    System.Collections.Generic.List<string> ft = SearchResults.GetFoundTerms();
                    List<FoundTerm> ftl = new List<FoundTerm>();

                    for (int i = 0; i < ft.Count; i++)
                        ftl.Add(new FoundTerm(SearchResults) { Term = ft[i] });
                    return ftl;
                }
                else
                    return new List<FoundTerm>();
            }
        }

        private SearchResults _searchResults;
        /// <summary>
        /// The setter also raises FoundTerms because that list is derived from this object.
        /// </summary>
        public SearchResults SearchResults
        {
            get
            {
                return _searchResults;
            }
            set
            {
                _searchResults = value;
                NotifyPropertyChanged("SearchResults");
                NotifyPropertyChanged("FoundTerms");
            }
        }

        /// <summary>
        /// True during the background scan and during a find; with worker.IsBusy it makes up
        /// IsRunning, which disables most commands.
        /// </summary>
        private bool WorkInProgress { get; set; }
        /// <summary>
        /// True only while the scan queued by PrepareRedactionCache is running.
        /// </summary>
        public bool BackgroundSearchInProgress { get; set; } = false;

        /// <summary>
        /// Replaced in PrepareRedactionCache whenever adding to it has been completed, so each file
        /// scan gets a queue that still accepts actions.
        /// </summary>
        MultiThreadQueue extractTextMultiThreadQueue = new MultiThreadQueue(2, ThreadPriority.BelowNormal);
        /// <summary>
        /// Shared by both queued scan actions. The path setter and Close cancel it, and
        /// PrepareRedactionCache recreates it once it has been cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSrc;
        CancellationToken _cancellationToken;
        public ICommand ProcessPDFCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ChoosePDFCommand { get; private set; }
        public ICommand ReloadPDFCommand { get; private set; }
        public ICommand FindAndMarkCommand { get; private set; }
        public ICommand InspectMarkingsCommand { get; private set; }

        /// <summary>
        /// Stores the given file and commands only; no worker, handlers or other commands are set
        /// up.
        /// </summary>
        public PDFRedactViewModel(PDFfile pdffile, ICommand processPDFCommand, ICommand cancelCommand)
        {
            pdfFile = pdffile;
            ProcessPDFCommand = processPDFCommand;
            CancelCommand = cancelCommand;
        }

        public PDFRedactViewModel()
        {
            // Keeps the Britetro command's enabled state in step with availability updates.
            BritetroCommunication.OnAvailabilityUpdate += BritetroCommunication_OnPing;

            pdfFile = new PDFfile();
            // Starts with an empty name, so the display is blank until a file is chosen.
            pdfFile.OriginalFileName = "";
            OpenOnSuccess = true;

            worker = new BackgroundWorker();
            worker.DoWork += DoWork;
            worker.ProgressChanged += ProgressChanged;
            worker.RunWorkerCompleted += RunWorkerCompleted;
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            // One button both starts processing and, while it runs, requests cancellation.
            ProcessPDFCommand = new DelegateCommand(o =>
            {
                ToggleWorker();
            }, ce => EnableProcessButton());

            // Cancellation is only honoured at DoWork's checkpoints, after marking and at the end,
            // not in the middle of a save.
            CancelCommand = new DelegateCommand(o =>
            {
                worker.CancelAsync();
            }, ce => IsRunning());

            ChoosePDFCommand = new DelegateCommand(o =>
            {
                ChoosePDFDialog();
            }, ce => !IsRunning());

            ReloadPDFCommand = new DelegateCommand(o =>
            {
                ReloadPDF();
            }, ce => !IsRunning());

            // Passes sendersReference along with the request; ChoosePDFDialog clears it when a
            // file is picked locally.
            AskBritetroForFilesCommand = new DelegateCommand(o =>
            {
                BritetroCommunication.AskBritetroForFiles(IPCFileAction.ChooseSingleFile, sendersReference);
            }, ce => BritetroEnabled);

            FindAndMarkCommand = new DelegateCommand(o =>
            {
                FindNeedleAndMark();
            }, ce => EnableFindButton());

            InspectMarkingsCommand = new DelegateCommand(o =>
            {
                InspectionOfMarkings();
            }, ce => EnableInspectButton());

            checkCommandlineParameters();
            // Created last; the scan, find and inspect steps all add to or read this one instance.
            SearchResults = new SearchResults();
        }

        /// <summary>
        /// Shutdown order: stop queued work first, then the watcher, then release both file
        /// handles.
        /// </summary>
        public void Close()
        {
            if (_cancellationTokenSrc != null) _cancellationTokenSrc.Cancel();
            if (extractTextMultiThreadQueue != null) extractTextMultiThreadQueue.EmptyAndStop();

            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }

            pdfFile?.Close();

            pdfTronFile?.Close();
            pdfTronFile?.Dispose();
            pdfTronFile = null;
        }

        /// <summary>
        /// Re-raises the availability property and command state so the Britetro button follows
        /// each ping.
        /// </summary>
        private void BritetroCommunication_OnPing(object sender, EventArgs e)
        {
            NotifyPropertyChanged("BritetroEnabled");
            ((DelegateCommand)AskBritetroForFilesCommand).RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Has an empty body, so the constructor's call reads nothing.
        /// </summary>
        private void checkCommandlineParameters()
        {
        }
        /// <summary>
        /// Reloads the same file and refreshes page bindings; the stored range values themselves
        /// are not reset.
        /// </summary>
        private void ReloadPDF()
        {
            pdfFile.Reload();

            NotifyPropertyChanged("PageCount");
            NotifyPropertyChanged("PageRangeEnd");
            NotifyPropertyChanged("PageRangeStart");
        }

        private void RaiseCanExecuteChangedForAllCommands()
        {
            ((DelegateCommand)FindAndMarkCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)InspectMarkingsCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Find needs the same conditions as processing: a usable path and nothing running.
        /// </summary>
        bool EnableFindButton()
        {
            return !IsRunning() && EnableProcessButton();
        }

        /// <summary>
        /// Inspection waits for the background queue to complete, so the viewer sees every scan
        /// hit.
        /// </summary>
        bool EnableInspectButton()
        {
            return !IsRunning() && (extractTextMultiThreadQueue == null || extractTextMultiThreadQueue.IsCompleted);
        }
        /// <summary>
        /// Queues the per-file scan and raises the flags that show indeterminate progress until it
        /// ends.
        /// </summary>
        void PrepareRedactionCache()
        {

            // Turns on Syncfusion's static thread-safe mode because the queued actions run off the
            // UI thread.
            PdfDocument.EnableThreadSafe = true;
            pdfFile.EnableMemoryOptimization = true;
            ProgressReporter(0, Resources.Resources.AnalysingPDF);
            WorkInProgress = true;
            BackgroundSearchInProgress = true;
            NotifyPropertyChanged("BackgroundSearchInProgress");
            NotifyPropertyChanged("IsProgressIndeterminate");

            // A queue that has completed adding is replaced; if it is still running, it is drained
            // first so two scans never fill SearchResults at once.
            if (extractTextMultiThreadQueue == null || extractTextMultiThreadQueue.IsAddingCompleted)
            {
                if (extractTextMultiThreadQueue != null && !extractTextMultiThreadQueue.IsCompleted)
                    extractTextMultiThreadQueue.Wait();

                extractTextMultiThreadQueue = new MultiThreadQueue(2, ThreadPriority.BelowNormal);
            }

            // A cancelled source cannot be reset, so a fresh one is made for the new scan.
            if (_cancellationTokenSrc == null || _cancellationTokenSrc.IsCancellationRequested)
                _cancellationTokenSrc = new CancellationTokenSource();

            if (pdfTronFile == null)
                pdfTronFile = new PDFtronFile(pdfFile.OriginalFullPathName);

            // Imports annotations already in the file into SearchResults, honouring the shared
            // token.
            Action oAction = delegate ()
            {
                pdfTronFile.ConvertAnnotations2SearchResults(SearchResults, false, null, _cancellationTokenSrc.Token);
            };

            // Pattern search; both requests set ExcludeByDefault to true, unlike the user's find,
            // which sets it false.
            Action oAction2 = delegate ()
            {
                List<SearchRequest> sRequest = new List<SearchRequest>();
                sRequest.Add(new SearchRequest { Needle = SearchRequest.cprRegex, RegExSearch = true, DefaultResultGroup = SearchResultGroups.Cpr, ExcludeByDefault = true }); //cpr-nummer
                sRequest.Add(new SearchRequest { Needle = "\\b([\\w\\.\\-]+)@([\\w\\-]+)((\\.(\\w){2,3})+)\\b", RegExSearch = true, DefaultResultGroup = SearchResultGroups.Email, ExcludeByDefault = true }); //Mails

                // Attached only for this call so that the search's progress drives the bar and
                // refreshes the found terms as it goes.
                pdfTronFile.SearchProgress += PdfTronFile_SearchProgress;
                pdfTronFile.Search(sRequest, SearchResults, _cancellationTokenSrc.Token);
                pdfTronFile.SearchProgress -= PdfTronFile_SearchProgress;
                // Clears the busy flags and refreshes counts once the pattern search has returned.
                ProgressReporter(100, Resources.Resources.Ready);
                WorkInProgress = false;
                BackgroundSearchInProgress = false;
                NotifyPropertyChanged("BackgroundSearchInProgress");
                NotifyPropertyChanged("IsProgressIndeterminate");
                NotifyPropertyChanged("NumberOfRedactionMarkings");
                NotifyPropertyChanged("FoundTerms");
                NotifyPropertyChanged("SearchResults");
            };

            // Both actions share one token, so a single cancel stops whichever is queued or
            // running.
            extractTextMultiThreadQueue.Enqueue(oAction, _cancellationTokenSrc.Token);
            extractTextMultiThreadQueue.Enqueue(oAction2, _cancellationTokenSrc.Token);
            RaiseCanExecuteChangedForAllCommands();
            // The handler refreshes command state so Inspect becomes available when the queue
            // finishes.
            extractTextMultiThreadQueue.Completed += ExtractTextMultiThreadQueue_Completed;
            // Marks the queue as taking no more actions, which is what the next
            // PrepareRedactionCache checks through IsAddingCompleted.
            extractTextMultiThreadQueue.CompleteAdding();
        }

        /// <summary>
        /// Marshals to the UI thread, since CanExecuteChanged updates bound controls.
        /// </summary>
        private void ExtractTextMultiThreadQueue_Completed(object sender, EventArgs e)
        {

            MainWindow.AppWindow.Dispatcher.Invoke(new Action(() =>
            {

                RaiseCanExecuteChangedForAllCommands();

            }));
        }
        /// <summary>
        /// The fraction is scaled to a percent, so 0.25 shows as 25.
        /// </summary>
        private void PdfTronFile_SearchProgress(object sender, GenericProgressEventArgs e)
        {
            ProgressReporter(e.Percentage_float * 100d, Resources.Resources.AnalysingPDF);
            NotifyPropertyChanged("FoundTerms");
            NotifyPropertyChanged("SearchResults");
        }

        /// <summary>
        /// A new worker is made for each find; its completion handler runs back on the UI thread
        /// that started it.
        /// </summary>
        private void FindNeedleAndMark()
        {
            // The processing worker guards against starting a find while processing runs.
            BackgroundWorker findWorker = new BackgroundWorker();
            findWorker.DoWork += DoWork_FindNeedleAndMark;
            findWorker.RunWorkerCompleted += RunFindNeedleAndMarkWorkerCompleted;
            findWorker.WorkerReportsProgress = false;
            findWorker.WorkerSupportsCancellation = false;
            // Creates the temp folder if needed; any failure here is ignored and the find still
            // runs.
            try { if (!Directory.Exists(Configuration.appTempFolder)) { Directory.CreateDirectory(Configuration.appTempFolder); } }
            catch (Exception) { }

            // When processing is running the find is silently skipped and the find worker is
            // never started.
            if (!worker.IsBusy)
            {
                // Raises the busy state before starting so the buttons disable at once.
                ProgressReporter(0, Resources.Resources.AnalysingPDF);
                WorkInProgress = true;
                NotifyPropertyChanged("IsProgressIndeterminate");
                RaiseCanExecuteChangedForAllCommands();
                findWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on the find worker's thread.
        /// </summary>
        private void DoWork_FindNeedleAndMark(object sender, DoWorkEventArgs e)
        {
            // Routes pdfFile's redaction progress into the progress display.
            pdfFile.RedactProgressUpdate += ProgressReporter;

            bool needleisregexp = false;
            // Blocks until the background scan is done, so the term's hits are added after the
            // pattern hits.
            extractTextMultiThreadQueue.Wait();

            // The reload runs on the UI thread and is skipped when the file has unsaved changes.
            MainWindow.AppWindow.Dispatcher.Invoke(new Action(() =>
            {
                if (!pdfFile.IsModified)
                    pdfFile.Reload();
            }));

            FindAndMarkText(NeedleToRedact, false, needleisregexp);

        }

        /// <summary>
        /// Hits go into SearchResults rather than being counted; the method returns 0 for every
        /// input.
        /// </summary>
        public int FindAndMarkText(string needle = null, bool markforredaction = false, bool needleIsRegularExpression = false)
        {

            int numberofHits = 0;
            // A null or empty needle searches nothing.
            if (needle != null && needle.Length > 0)
            {
                if (pdfTronFile == null)
                    pdfTronFile = new PDFtronFile(pdfFile.OriginalFullPathName);

                System.Drawing.Color? oc = null;
                if (OverlayColor.ToLower() == "black") oc = System.Drawing.Color.Black;
                if (OverlayColor.ToLower() == "white") oc = System.Drawing.Color.White;

                // Turns the user's term into a pattern: a space matches any whitespace run, "*"
                // matches any non-space run, and "-" allows whitespace after it. "a-b c" becomes
                // "a-\s*b\s+c". Other characters of a term that is not a regular expression are
                // escaped, so "Dr. (Hansen)" matches as typed.
                SearchRequest sr = new SearchRequest() {
                    Needle = (needleIsRegularExpression ? needle : System.Text.RegularExpressions.Regex.Escape(needle).Replace(@"\ ", " ").Replace(@"\*", "*")).Replace(" ", @"\s+").Replace("*", @"\S*").Replace("-", @"-\s*"), ExcludeByDefault = false,
                    DefaultResultGroup = SearchResultGroups.Søgning, OverlayString = OverlayText, OverlayColor = oc
                };
                // The search is a regex search when the rewrite changed the needle or the caller
                // passed a regex. For example, "invoice" stays unchanged and is searched as plain
                // text, while "Dr." becomes "Dr\." and "a b" becomes "a\s+b", both searched as
                // regex. The space, "*" and "-" rewrites also apply to a caller's regular
                // expression. The `|` here is a non-short-circuit boolean or.
                sr.RegExSearch = sr.Needle != needle | needleIsRegularExpression;
                pdfTronFile.SearchProgress += PdfTronFile_SearchProgress;
                    pdfTronFile.Search(sr, SearchResults);
                pdfTronFile.SearchProgress -= PdfTronFile_SearchProgress;
                return 0;
            }
            return numberofHits;
        }


        /// <summary>
        /// Applies every result in SearchResults to the engine, either as redaction marks or as
        /// ordinary annotations, creating the engine first if it is null.
        /// </summary>
        private void MarkBasedOnCache(bool markforredaction)
        {
            if (markforredaction)
            {
                if (pdfTronFile == null)
                    pdfTronFile = new PDFtronFile(pdfFile.OriginalFullPathName);
                pdfTronFile.MarkForRedaction(SearchResults);
            }
            else
            {
                if (pdfTronFile == null)
                    pdfTronFile = new PDFtronFile(pdfFile.OriginalFullPathName);
                pdfTronFile.MarkWithAnnotations(SearchResults);
            }
        }
        /// <summary>
        /// Runs on the UI thread when a find finishes: it clears the busy state, resets progress to
        /// 0 and refreshes the counts and terms.
        /// </summary>
        private void RunFindNeedleAndMarkWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WorkInProgress = false;
            RaiseCanExecuteChangedForAllCommands();
            ProgressReporter(0, Resources.Resources.Ready);
            NotifyPropertyChanged("IsProgressIndeterminate");
            NotifyPropertyChanged("NumberOfRedactionMarkings");
            NotifyPropertyChanged("FoundTerms");
            NotifyPropertyChanged("SearchResults");
        }

        PDFPlusPlus.Dialogs.ViewerDialog viewerDialog;
        string _tmpViewerFilename;
        /// <summary>
        /// Saves the engine's current state to a unique temp PDF and opens a non-modal viewer over
        /// it with the shared SearchResults.
        /// </summary>
        private void InspectionOfMarkings()
        {
            string tmpfilename = Configuration.GetUniqTempFilename(".pdf");

            if (pdfTronFile == null)
                pdfTronFile = new PDFtronFile(pdfFile.OriginalFullPathName);
            pdfTronFile.Save(tmpfilename,true);

            MainWindow.AppWindow.Dispatcher.Invoke(new Action(() =>
            {
                _tmpViewerFilename = tmpfilename;
                viewerDialog = new PDFPlusPlus.Dialogs.ViewerDialog(tmpfilename, SearchResults, false, true, false);
                viewerDialog.Owner = MainWindow.AppWindow;
                viewerDialog.Closed += ViewerDialog_Closed;
                viewerDialog.Show();

            }));
        }

        /// <summary>
        /// Makes the temp copy the working file when the viewer closes. The setter derives the name
        /// from the temp path, so the original name is captured first and restored after. For
        /// example, "report.pdf" stays the display name, and DoWork later suggests
        /// "report_redacted.pdf".
        /// </summary>
        private void ViewerDialog_Closed(object sender, EventArgs e)
        {
            string tmpOrigFilename = OriginalFileName;
            MainWindow.AppWindow.Dispatcher.Invoke(new Action(() =>
            {

                OriginalFullPathName = _tmpViewerFilename;
                OriginalFileName = tmpOrigFilename;
                viewerDialog = null;
                // Forces a collection after the viewer reference is dropped.
                GC.Collect();

            }));
        }
        System.IO.FileSystemWatcher watcher;
        /// <summary>
        /// Watches a single file in its folder, replacing any earlier watcher.
        /// </summary>
        private void CreateFileWatcher(string path)
        {
            // Create a new FileSystemWatcher and set its properties.
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            watcher = new System.IO.FileSystemWatcher();
            watcher.Path = Path.GetDirectoryName(path);

            // Reports name, folder, write and access changes; the Filter below narrows events to
            // the one file.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;

            // Only watch the given file.
            watcher.Filter = Path.GetFileName(path);

            // Add event handlers.
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnRenamed;

            // Begin watching.
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// On a change or creation, the file is reloaded through the path setter with events
        /// paused, so the reload does not re-trigger the watcher. On deletion, the watcher is
        /// dropped.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            if (e.ChangeType == System.IO.WatcherChangeTypes.Changed || e.ChangeType == System.IO.WatcherChangeTypes.Created)
            {
                watcher.EnableRaisingEvents = false;
                string tmpOrigFilename = OriginalFileName;

                MainWindow.AppWindow.Dispatcher.Invoke(new Action(() =>
                {
                    // Rebuilds the full path from the watcher's folder and filter, then restores
                    // the display name the setter overwrote.
                    OriginalFullPathName = Path.Combine(watcher.Path, watcher.Filter);
                    OriginalFileName = tmpOrigFilename;
                }));

                watcher.EnableRaisingEvents = true;
            }
            if (e.ChangeType == System.IO.WatcherChangeTypes.Deleted)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
        }
        /// <summary>
        /// Renames are ignored.
        /// </summary>
        private void OnRenamed(object source, RenamedEventArgs e) { }

        /// <summary>
        /// Starts processing when idle; otherwise it requests cancellation and refreshes the
        /// buttons.
        /// </summary>
        private void ToggleWorker()
        {
            if (!worker.IsBusy)
                worker.RunWorkerAsync();
            else
                worker.CancelAsync();

            NotifyPropertyChanged("IsProgressIndeterminate");
            RaiseCanExecuteChangedForAllCommands();
        }

        /// <summary>
        /// A path must be longer than four characters, so ".pdf" alone fails while "a.pdf" passes;
        /// a pending cancel also disables the button.
        /// </summary>
        private bool EnableProcessButton()
        {
            return !worker.CancellationPending && OriginalFullPathName != null
                && OriginalFullPathName.Length > 4 && !WorkInProgress && !IsRunning();
        }

        private bool IsRunning()
        {
            return (worker.IsBusy || WorkInProgress);
        }

        //Async worker
        private void DoWork(object sender, DoWorkEventArgs e)
        {

            // Turns the watcher off so file events cannot trigger a reload while processing writes
            // and closes files.
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
            pdfFile.RedactProgressUpdate += ProgressReporter;
            try
            {
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
                ProgressReporter(0, "");

                // Marks every entry in SearchResults for redaction.
                MarkBasedOnCache(markforredaction: true);
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // The result is first written to a unique temp file and the engine is closed, so
                // the file is complete before any move.
                string tmpfilename = Configuration.GetUniqTempFilename(".pdf");
                pdfTronFile.Save(tmpfilename);
                pdfTronFile.Close();

                // Suggests the original name with "_redacted" added, for example "report.pdf"
                // becomes "report_redacted.pdf".
                string filename = Toolbox.SaveDialog(Path.GetFileNameWithoutExtension(pdfFile.OriginalFileName) + "_redacted.pdf", ".pdf", "(*.pdf)|*.pdf");
                // A null choice skips the move and leaves the temp file in place.
                if (filename != null && File.Exists(tmpfilename))
                {
                    // The existing target is deleted first because File.Move throws when the
                    // destination exists.
                    if (File.Exists(filename)) File.Delete(filename);
                    File.Move(tmpfilename, filename);
                    if (OpenOnSuccess) Toolbox.OpenFile(filename);
                }
                // The result is the chosen path, or null when the dialog gave none.
                e.Result = filename;
            }
            catch (Exception)
            {
                // Rethrown so RunWorkerCompleted receives the exception in e.Error.
                e.Result = Resources.Resources.StatusError;
                throw;
            }
            finally
            {
                // Runs on success, cancel and error alike. Nulling the engine makes the next step
                // create a fresh one from the path.
                if (pdfTronFile != null)
                {
                    pdfTronFile.Close();
                    pdfTronFile.Dispose();
                    pdfTronFile = null;
                }
                pdfFile.Dispose();
                pdfFile.SaveAsFilename = null;

                NotifyPropertyChanged("PageRangeStart");
                NotifyPropertyChanged("PageRangeEnd");
            }

            // Second cancel checkpoint, for a cancel requested during the save or move.
            if (worker.CancellationPending == true)
            {
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Reports one of three outcomes (cancelled, error or done) through the progress text and
        /// the taskbar state.
        /// </summary>
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                ProgressReporter(100, Resources.Resources.StatusCancelled);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
            }
            else if (e.Error != null)
            {
                string errorMsg = "";

                // These three types and the types derived from them are recognised; other errors
                // are reported with the generic message alone.
                if (e.Error is EasyPDFException)
                {
                    EasyPDFException typedError = e.Error as EasyPDFException;
                    errorMsg = typedError.ErrorMsg;
                }
                else if (e.Error is OutOfMemoryException)
                {
                    errorMsg = Resources.Resources.ErrorOutOfMemory;
                }
                else if (e.Error is IOException)
                {
                    errorMsg = Resources.Resources.ErrorFileInUse;
                }

                ProgressReporter(100, Resources.Resources.ErrorErrorOccured + " " + errorMsg);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Error;
                // Sends an error report; any failure while sending is ignored.
                try { CommunicationService.submitErrorReport(e.Error, pdfFile, "RunWorkerCompleted", 1079); } catch { }
            }
            else
            {
                ProgressReporter(100, Resources.Resources.StatusDone);
                if (MainWindow.AppWindow.IsActive)
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
            }
            NotifyPropertyChanged("IsProgressIndeterminate");
            RaiseCanExecuteChangedForAllCommands();
        }

        /// <summary>
        /// Async progress with description.
        /// Reports through the BackgroundWorker while it is busy, otherwise sets the progress directly.
        /// </summary>
        /// <param name="pct">Progress percent</param>
        /// <param name="desc">Progress description</param>
        private void ProgressReporter(double pct, object desc)
        {
            // While processing runs, progress goes through ReportProgress so ProgressChanged
            // updates the UI; otherwise the properties are set directly. In both paths the percent
            // is truncated, so 37.9 becomes 37.
            if (worker.IsBusy)
                worker.ReportProgress((int)pct, desc.ToString());
            else
            {
                CurrentProgress = (int)pct;
                // A description that is not a string becomes null here, while the busy path uses
                // its ToString.
                CurrentProgressDescription = desc as string;
            }
        }

        /// <summary>
        /// Async progress reporter
        /// </summary>
        /// <param name="easyProgressReport"></param>
        private void ProgressReporter(EasyProgressReport easyProgressReport)
        {
            // Adapts pdfFile's redaction progress reports to the percent-and-text form.
            ProgressReporter(easyProgressReport.ProgressPercent, easyProgressReport.GetProgressBarMessage());
        }

        /// <summary>
        /// Checks whether the Async Worker has been cancelled
        /// By the user using the cancel button
        /// </summary>
        /// <returns>Returns is cancel is pending or not</returns>
        private bool WorkerCancelPending()
        {
            return worker.CancellationPending;
        }

        /// <summary>
        /// UserState is the string that ProgressReporter passed to ReportProgress.
        /// </summary>
        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            CurrentProgress = e.ProgressPercentage;
            CurrentProgressDescription = e.UserState.ToString();
        }

        #region ProgressBar

        /// <summary>
        /// Get/Set the applications Current Progress (0-100)
        /// Fires a property changed event in order to update the progress bar
        /// </summary>
        public int CurrentProgress
        {
            get { return currentProgress; }
            private set
            {
                if (currentProgress != value)
                {
                    currentProgress = value;
                    NotifyPropertyChanged("CurrentProgress");
                    NotifyPropertyChanged("IsProgressIndeterminate");
                    // Shows the taskbar as indeterminate while progress is 0 and work is running,
                    // and as normal otherwise.
                    if (IsProgressIndeterminate)
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
                    else
                        MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Normal;

                    // The taskbar takes a fraction, so 40 percent becomes 0.4.
                    MainWindow.AppWindow.TaskbarItemProgressValue = value / 100d;
                }
            }
        }

        /// <summary>
        /// Get/Set the applications Current Progress Description
        /// Use to display the current progress description 
        /// </summary>
        public string CurrentProgressDescription
        {
            get { return currentProgressDescription; }
            private set
            {
                if (currentProgressDescription != value)
                {
                    currentProgressDescription = value;
                    NotifyPropertyChanged("CurrentProgressDescription");
                }
            }
        }

        public bool IsProgressIndeterminate
        {
            // True only at 0 percent while the worker or a scan or find is running.
            get { return CurrentProgress == 0 && IsRunning(); }
        }
        #endregion

        #region Choose PDF file

        /// <summary>
        /// Choose a PDF file for processing
        /// </summary>
        private void ChoosePDFDialog()
        {
            // Gives null when the user cancels, in which case nothing changes.
            var chosenPDF = Toolbox.ChoosePDFDialog();
            if (chosenPDF != null)
            {
                OriginalFullPathName = chosenPDF;
                // Clears the stored sender reference after a local choice.
                sendersReference = null;
            }
            

        }
        #endregion
    }
}
