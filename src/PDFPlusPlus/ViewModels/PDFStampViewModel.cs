/*
 * Holds the settings for one PDF run and drives it. Most properties pass straight through to a
 * PDFfile object, so bindings edit that object directly and raise change notifications. Choosing a
 * file, either through the dialog or the path setter, resets the page range, rotation and annex
 * number and starts a background check for low-resolution images. The process command starts a
 * BackgroundWorker whose DoWork chains optional pre-steps, each writing a temp PDF and repointing
 * the file, then calls EasyPDFMethods.ProcessPDF and saves the result through a save dialog or
 * BritetroCommunication. Progress flows back through ReportProgress, and RunWorkerCompleted
 * restores the UI and reports errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using EasyPDF;
using EasyPDF.Helpers;
using EasyPDF.InterProcessCommunication;
using Newtonsoft.Json;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.InterProcessCommunication;
using PDFPlusPlus.Resources;
using PDFPlusPlus.Properties;
using beAEasyBinder;
using static PDFPlusPlus.Views.PDFStampView;
using Sentry;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// The viewmodel for the stamping process
    /// </summary>
    class PDFStampViewModel : PDFBaseViewModel
    {
        /// <summary>
        /// The current document and its stamp settings. Nearly every property reads or writes it.
        /// DoWork passes it by ref to ProcessPDF, so the reference can change during a run, and the
        /// OriginalFullPathName setter may replace it with a blank PDFfile.
        /// </summary>
        private PDFfile pdfFile;
        /// <summary>
        /// Runs DoWork, reports progress and supports cancellation. Its IsBusy and
        /// CancellationPending values decide which commands are enabled and which path progress
        /// updates take.
        /// </summary>
        private readonly BackgroundWorker worker;
        /// <summary>
        /// Runs only the low-resolution image check for a newly chosen file. It is started from the
        /// OriginalFullPathName setter and has no completion handler.
        /// </summary>
        private readonly BackgroundWorker _analyseworker;
        /// <summary>
        /// Backing fields for the progress shown in the view. They are set only through the private
        /// setters, so change notifications and taskbar updates always fire.
        /// </summary>
        private int currentProgress;
        private string currentProgressDescription;
        private bool openOnSuccess;

        /// <summary>
        /// Criminal Map defaults. These values go into the SecondLine JSON-shaped string when
        /// CriminalLaw is on.
        /// </summary>
        private string _criminalact = "Forhold";
        private string _criminalactnumber = "1";
        private bool _isloadingfiles = false;
        /// <summary>
        /// These settings live here rather than on pdfFile and are read only by DoWork when a run
        /// starts. _pagelabel defaults to 1.
        /// </summary>
        private bool _mustsetpagelabel = false;
        private int _pagelabel = 1;
        private bool _ocrvectors = false;
        private bool _converttoimages = false;

        /// <summary>
        /// instance of EasyPDF configuration
        /// </summary>
        public Configuration config
        {
            // Read from the static Instance on every access rather than cached in a field.
            get { return Configuration.Instance; }
        }

        /// <summary>
        /// Is PDF++ loading multiple files (_ before or outside viewer)
        /// </summary>
        public bool IsLoadingFiles
        {
            get { return _isloadingfiles; }
            set 
            { 
                // There is no equality check, so every assignment raises a notification.
                _isloadingfiles = value;
                NotifyPropertyChanged("IsLoadingFiles");
            }
        }

        /// <summary>
        /// Is OCR function enabled in configuration
        /// </summary>
        public bool OCREnabled
        {
            get { return Configuration.Instance.OCREnabled; }
        }

        //####### Criminal Map ######
        /// <summary>
        /// Is additional Criminal Map feature enabled (legal binder related)
        /// </summary>
        public bool CriminalLaw { get { return ConfigurationViewModel.instance.UICrimEnabled; } }
        #region PDFfile Stamp Interaction

        /// <summary>
        /// The <see cref="PDFfile"/> representing the original file and the stamped file
        /// </summary>
        public PDFfile PdfFile { get { return pdfFile; } }

        /// <summary>
        /// The path and filename of the original document
        /// </summary>
        public string OriginalFullPathName
        {
            get { return pdfFile.OriginalFullPathName; }
            set
            {
                // Setting the same path again does nothing. An empty or null value closes the
                // current document and starts over with a blank PDFfile instead of starting an
                // analysis.
                if (pdfFile != null && pdfFile.OriginalFullPathName != value)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // pdfFile's background tasks are cancelled before the path changes, so the
                        // running analysis does not continue on the file being replaced.
                        if (_analyseworker.IsBusy)
                        {
                            pdfFile.CancelBackgroundTasksAndWait();
                        }
                        pdfFile.OriginalFullPathName = value;
                        // The display name is derived from the path here. ChoosePDFDialog
                        // overrides it afterwards for converted files.
                        OriginalFileName = Path.GetFileName(value);
                        // The analysis starts only when the worker is idle, because RunWorkerAsync
                        // throws when the worker is already busy.
                        if (!_analyseworker.IsBusy)
                        {
                            _analyseworker?.RunWorkerAsync();
                        }
                    }
                    else
                    {
                        pdfFile.Close();
                        pdfFile = new PDFfile();
                    }

                    //Extract annex number from filename if possible
                    if(Toolbox.AnalyseFileName(Path.GetFileName(value), out string filepart, out string annexcandidate))
                    {
                        AnnexNumber = annexcandidate;
                    }

                    //Reset rotation
                    pdfFile.RotatePageRange = "";
                    pdfFile.RotationAngle = 0;

                    OnPropertyChanged("OriginalFullPathName");
                    OnPropertyChanged("OriginalFileName");
                    OnPropertyChanged("PageInformation");
                    OnPropertyChanged("PageCount");
                    // The range is reset to cover the whole new document; for example, a 12-page
                    // file gives 1 to 12.
                    PageRangeStart = 1;
                    PageRangeEnd = PageCount;
                    OnPropertyChanged("PageRangeStart");
                    OnPropertyChanged("PageRangeEnd");
                    ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
                    // Clears any error or done state that an earlier run left on the taskbar.
                    if (MainWindow.AppWindow != null) MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
                }
            }
        }

        /// <summary>
        /// original filename without path
        /// </summary>
        public string OriginalFileName
        {
            get { return pdfFile.OriginalFileName; }
            set
            {
                if (pdfFile != null && pdfFile.OriginalFileName != value)
                {
                    pdfFile.OriginalFileName = value;
                    OnPropertyChanged("OriginalFileName");
                }
            }
        }

        /// <summary>
        /// Number of pages in the document
        /// </summary>
        public int PageCount
        {
            get
            {
                // A null pdfFile, or a page count of zero or less, gives 0.
                return (pdfFile != null && pdfFile.PageCount > 0) ? pdfFile.PageCount : 0;
            }
        }

        /// <summary>
        /// First page number/index to be stamped
        /// </summary>
        public int PageRangeStart
        {
            get
            {
                // A stored start of zero or less is shown as page 1, so an unset range begins at
                // the first page.
                return (pdfFile.PageRangeStart <= 0) ? 1 : pdfFile.PageRangeStart;
            }
            set
            {
                // Values of zero or less are ignored. PageNumberOffset is also notified because
                // its getter clamps the offset into this range.
                if (pdfFile != null && pdfFile.PageRangeStart != value && value > 0)
                {
                    pdfFile.PageRangeStart = value;
                    OnPropertyChanged("PageRangeStart");
                    OnPropertyChanged("PageNumberOffset");
                }
            }
        }

        /// <summary>
        /// Last page number/index to be stamped
        /// </summary>
        public int PageRangeEnd
        {
            get
            {
                // An unset end of zero or less means the last page; for example, 12 for a 12-page
                // file.
                return (pdfFile.PageRangeEnd <= 0) ? PageCount : pdfFile.PageRangeEnd;
            }
            set
            {
                // Values above PageCount are ignored, so the end cannot go past the last page.
                if (pdfFile != null && pdfFile.PageRangeEnd != value && value <= PageCount)
                {
                    pdfFile.PageRangeEnd = value;
                    OnPropertyChanged("PageRangeEnd");
                    OnPropertyChanged("PageNumberOffset");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.MustApplyStamp"/>
        /// </summary>
        public bool InsertStamp
        {
            get { return pdfFile.MustApplyStamp; }
            set
            {
                if (pdfFile != null && pdfFile.MustApplyStamp != value)
                {
                    pdfFile.MustApplyStamp = value;
                    OnPropertyChanged("InsertStamp");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.AnnexNumber"/>
        /// </summary>
        public string AnnexNumber
        {
            get { return pdfFile.AnnexNumber; }
            set
            {
                if (pdfFile != null && pdfFile.AnnexNumber != value)
                {
                    pdfFile.AnnexNumber = value;
                    OnPropertyChanged("AnnexNumber");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.AnnexLine"/>
        /// </summary>
        public string AnnexLine
        {
            get { return pdfFile.AnnexLine; }
            set
            {
                if (pdfFile != null && pdfFile.AnnexLine != value)
                {
                    pdfFile.AnnexLine = value;
                    OnPropertyChanged("AnnexLine");
                }
            }
        }

        /// <summary>
        /// The list of first-line choices, taken from configuration.
        /// </summary>
        public List<String> Annexlines
        {
            get
            {
                // On the first read with an empty list, seeds the resource default first line
                // followed by Exhibit, Appendix and Bilag. Each of those three is skipped if it
                // equals the default, so no duplicates appear. The seeded list is stored back in
                // the configuration.
                if (config.AnnexLines == null || config.AnnexLines.Count == 0)
                {
                    List<string> tmp = new List<string>();
                    tmp.Add(Resources.Resources.DefaultFirstline);
                    if (!tmp.Contains("Exhibit")) tmp.Add("Exhibit");
                    if (!tmp.Contains("Appendix")) tmp.Add("Appendix");
                    if (!tmp.Contains("Bilag")) tmp.Add("Bilag");
                    config.AnnexLines = tmp;
                }
                return config.AnnexLines;
            }
            set
            {
                // Replaces the configured list as a whole.
                config.AnnexLines = value;
                OnPropertyChanged("Annexlines");
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.Secondline"/>
        /// </summary>
        public String SecondLine
        {
            get { return pdfFile.SecondLine; }
            set
            {
                if (pdfFile != null && pdfFile.SecondLine != value)
                {
                    pdfFile.SecondLine = value;
                    OnPropertyChanged("SecondLine");
                }
            }
        }

        public IList<String> Secondlines
        {
            // Served straight from configuration. Configuration_PropertyChanged re-raises this
            // name when SecondLines changes.
            get { return config.SecondLines; }
        }

        //####### Criminal Map ###### (leverandør ønsker kun titel og nummer, andet vil med viden ikke anvende)
        public string CriminalAct
        {
            get
            {
                // This value is used only while CriminalLaw is on. DoWork rebuilds SecondLine from
                // it before each run.
                return _criminalact;
            }

            set
            {
                // Ignored while the Criminal Map feature is off. A change rewrites SecondLine as a
                // JSON-shaped string holding both values; for example, act "Forhold" and number
                // "2" give { "criminalact": "Forhold", "criminalactnumber": "2" }.
                if (CriminalLaw && _criminalact != value)
                {
                    _criminalact = value;
                    SecondLine = "{ \"criminalact\": \"" + _criminalact + "\", \"criminalactnumber\": \"" + _criminalactnumber + "\" }";
                    NotifyPropertyChanged("CriminalAct");
                }
            }
        }

        /// <summary>
        /// Counterpart of CriminalAct. Any change rebuilds the same SecondLine string with the
        /// current act.
        /// </summary>
        public string CriminalActNumber
        {
            get
            {
                return _criminalactnumber;
            }

            set
            {
                if (CriminalLaw && _criminalactnumber != value)
                {
                    _criminalactnumber = value;
                    SecondLine = "{ \"criminalact\": \"" + _criminalact + "\", \"criminalactnumber\": \"" + _criminalactnumber + "\" }";
                    NotifyPropertyChanged("CriminalActNumber");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.MarginRight"/>
        /// </summary>
        public float MarginRight
        {
            get { return pdfFile.StampMarginRight; }
            set
            {
                if (pdfFile.StampMarginRight != value)
                {
                    pdfFile.StampMarginRight = value;
                    OnPropertyChanged("MarginRight");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.MarginTop"/>
        /// </summary>
        public float MarginTop
        {
            get { return pdfFile.StampMarginTop; }
            set
            {
                if (pdfFile.StampMarginTop != value)
                {
                    pdfFile.StampMarginTop = value;
                    OnPropertyChanged("MarginTop");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.MustApplyPageNumbers"/>
        /// </summary>
        public bool InsertPageNumbers
        {
            get { return pdfFile.MustApplyPageNumbers; }
            set
            {
                if (pdfFile.MustApplyPageNumbers != value)
                {
                    pdfFile.MustApplyPageNumbers = value;
                    OnPropertyChanged("InsertPageNumbers");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.PageNumberFirst"/>
        /// </summary>
        public int PageNumberStart
        {
            get { return pdfFile.PageNumberFirst; }
            set
            {
                if (pdfFile.PageNumberFirst != value)
                {
                    pdfFile.PageNumberFirst = value;
                    OnPropertyChanged("PageNumberStart");
                }
            }
        }

        /// <summary>
        /// <see cref="PDFfile.PageNumberOffset"/>
        /// </summary>
        public int PageNumberOffset
        {
            get
            {
                // Reading clamps the stored offset into pdfFile's raw page range and writes it
                // back, so a read can change pdfFile. For example, with a range of 3 to 8, an
                // offset of 10 becomes 8 and an offset of 1 becomes 3. It uses the raw values, not
                // the defaults that PageRangeStart and PageRangeEnd substitute for unset bounds.
                if (pdfFile.PageNumberOffset > pdfFile.PageRangeEnd) pdfFile.PageNumberOffset = pdfFile.PageRangeEnd;
                if (pdfFile.PageNumberOffset < pdfFile.PageRangeStart) pdfFile.PageNumberOffset = pdfFile.PageRangeStart;
                return pdfFile.PageNumberOffset;
            }
            set
            {
                // Out-of-range values are accepted here and corrected on the next read.
                if (pdfFile.PageNumberOffset != value)
                {
                    pdfFile.PageNumberOffset = value;
                    NotifyPropertyChanged("PageNumberOffset");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.DoublePage"/>
        /// </summary>
        public bool DoublePage
        {
            get { return pdfFile.DoublePage; }
            set
            {
                if (pdfFile.DoublePage != value)
                {
                    pdfFile.DoublePage = value;
                    OnPropertyChanged("DoublePage");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.PageNumberVerticalAlignBottom"/>
        /// </summary>
        public bool PlaceBottom
        {
            get { return pdfFile.PageNumberVerticalAlignBottom; }
            set
            {
                if (pdfFile.PageNumberVerticalAlignBottom != value)
                {
                    pdfFile.PageNumberVerticalAlignBottom = value;
                    OnPropertyChanged("PlaceBottom");
                }
            }
        }

        /// <summary>
        /// Get/set the combination of alignment and page number
        /// </summary>
        public int PageNumberPlacement
        {
            get
            {
                // The two flags form a code: bottom alignment adds 1 and centring adds 2, so 0
                // means top and not centred, and 3 means bottom and centred. The centring checks
                // use != true, so any value other than true counts as not centred.
                if (pdfFile.PageNumberVerticalAlignBottom == false && pdfFile.PageNumberCentered != true) return 0;
                if (pdfFile.PageNumberVerticalAlignBottom == true && pdfFile.PageNumberCentered != true) return 1;
                if (pdfFile.PageNumberVerticalAlignBottom == false && pdfFile.PageNumberCentered == true) return 2;
                if (pdfFile.PageNumberVerticalAlignBottom == true && pdfFile.PageNumberCentered == true) return 3;
                return 0;
            }
            set
            {
                // Values outside 0 to 3 leave both flags unchanged, but a change notification is
                // still raised.
                if (value == 0)
                {
                    pdfFile.PageNumberVerticalAlignBottom = false;
                    pdfFile.PageNumberCentered = false;
                }
                else if (value == 1)
                {
                    pdfFile.PageNumberVerticalAlignBottom = true;
                    pdfFile.PageNumberCentered = false;
                }
                else if (value == 2)
                {
                    pdfFile.PageNumberVerticalAlignBottom = false;
                    pdfFile.PageNumberCentered = true;
                }
                else if (value == 3)
                {
                    pdfFile.PageNumberVerticalAlignBottom = true;
                    pdfFile.PageNumberCentered = true;
                }
                NotifyPropertyChanged("PageNumberPlacement");
            }
        }

        /// <summary>
        /// Should page Label be written to PDF
        /// </summary>
        public bool MustSetPageLabel
        {
            get { return _mustsetpagelabel; }
            
            set
            {
                // Always notifies, even when the value is unchanged. DoWork writes the label only
                // when this is set.
                _mustsetpagelabel = value;
                NotifyPropertyChanged("MustSetPageLabel");
            }
        }

        /// <summary>
        /// The pagelabel to set
        /// </summary>
        public int PageLabel
        {
            get { return _pagelabel; }

            set
            {
                _pagelabel = value;
                NotifyPropertyChanged("PageLabel");
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.MustOCRScan"/>
        /// </summary>
        public bool PerformOCR
        {
            get { return pdfFile.MustOCRScan; }
            set
            {
                // Also notifies LowDPIImages so that bindings depending on it re-read.
                if (pdfFile.MustOCRScan != value)
                {
                    pdfFile.MustOCRScan = value;
                    OnPropertyChanged("PerformOCR");
                    NotifyPropertyChanged("LowDPIImages");
                }
            }
        }

        /// <summary>
        /// Does the PDF contain pages with low resolution image information
        /// </summary>
        public bool LowDPIImages { get { return pdfFile.ContainsLowDPIImages; } }

        /// <summary>
        /// The <see cref="PDFfile.OCRLanguage"/>
        /// </summary>
        public string OCRLang
        {
            get
            {
                // A missing code, or one shorter than 3 characters, is replaced by the resource
                // default and stored on pdfFile, so reading also corrects the value; for example,
                // "de" becomes the default.
                if (pdfFile.OCRLanguage==null || pdfFile.OCRLanguage.Length < 3) return pdfFile.OCRLanguage = Properties.Resources.dsOCRLanguage;
                return pdfFile.OCRLanguage;
            }
            set
            {
                if (pdfFile.OCRLanguage != value)
                {
                    pdfFile.OCRLanguage = value;
                    OnPropertyChanged("OCRLang");
                }
            }
        }

        /// <summary>
        /// Should OCR recreate vectors from OCR'ed text
        /// </summary>
        public bool OCRVectors
        {
            // DoWork runs vector OCR only when this and PerformOCR are both set.
            get { return _ocrvectors; }

            set
            {
                if (_ocrvectors != value)
                {
                    _ocrvectors = value;
                    OnPropertyChanged("OCRVectors");
                }
            }
        }
        /// <summary>
        /// The <see cref="PDFfile.RotatePageRange"/>
        /// </summary>
        public string RotatePageRange
        {
            get { return pdfFile.RotatePageRange; }
            set
            {
                if (value != pdfFile.RotatePageRange)
                {
                    pdfFile.RotatePageRange = value;
                    NotifyPropertyChanged("RotatePageRange");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.RotationAngle"/>
        /// </summary>
        public int RotationAngle
        {
            get { return pdfFile.RotationAngle; }
            set
            {
                if (value != pdfFile.RotationAngle)
                {
                    pdfFile.RotationAngle = value;
                    NotifyPropertyChanged("RotationAngle");
                }
            }
        }

        /// <summary>
        /// The <see cref="PDFfile.AutoPlaceStampsToPrint"/>
        /// </summary>
        public bool AutoPlaceStampForPrint
        {
            get
            {
                // pdfFile stores a nullable choice. Null means follow
                // ConfigurationViewModel.instance.StampPrintWiseOrientation.
                bool? n = pdfFile.AutoPlaceStampsToPrint;
                return n ?? ConfigurationViewModel.instance.StampPrintWiseOrientation;
            }
            set
            {
                // The comparison is against the nullable value, so the first assignment while it
                // is null always stores a concrete choice. From then on, the configuration default
                // no longer applies to this file.
                if (value != pdfFile.AutoPlaceStampsToPrint)
                {
                    pdfFile.AutoPlaceStampsToPrint = value;
                    NotifyPropertyChanged("AutoPlaceStampForPrint");
                }
            }
        }
        /// <summary>
        /// <see cref="PDFfile.MustTrytoRecompress"/>
        /// </summary>
        public bool TrytoRecompress
        {
            get
            {
                // Uses the same nullable fallback as AutoPlaceStampForPrint, here to the
                // configured TrytoRecompress.
                bool? n = pdfFile.MustTrytoRecompress;
                return n ?? ConfigurationViewModel.instance.TrytoRecompress;
            }
            set
            {
                if (value != pdfFile.MustTrytoRecompress)
                {
                    pdfFile.MustTrytoRecompress = value;
                    NotifyPropertyChanged("TrytoRecompress");
                }
            }
        }
        /// <summary>
        /// The <see cref="PDFfile.MustAnalyseForRedaction"/>
        /// </summary>
        public bool AnalyseForRedaction
        {
            get { return pdfFile.MustAnalyseForRedaction; }
            set
            {
                // DoWork redacts only when this and config.RedactEnabled are both true.
                if (value != pdfFile.MustAnalyseForRedaction)
                {
                    pdfFile.MustAnalyseForRedaction = value;
                    NotifyPropertyChanged("AnalyseForRedaction");
                }
            }
        }

        /// <summary>
        /// Which stampvariant or template to use. Defaults to ConfigurationViewModel.instance.Template
        /// </summary>
        public string Template
        {
            // A null template on the file falls back to the configured one. Assigning any non-null
            // value pins the template for this file.
            get { return pdfFile.Template ?? ConfigurationViewModel.instance.Template; }
            set
            {
                if (value != pdfFile.Template)
                {
                    pdfFile.Template = value;
                    NotifyPropertyChanged("Template");
                }
            }
        }

        /// <summary>
        /// List stamp templates from configuration
        /// </summary>
        public IList<string> Templates { get { return config.Templates; } }

        /// <summary>
        /// If successfull, open PDF automatically
        /// </summary>
        public bool OpenOnSuccess
        {
            get { return openOnSuccess; }
            set
            {
                // The default constructor sets this to true, so results open after saving unless
                // the user turns it off.
                if (openOnSuccess != value)
                {
                    openOnSuccess = value;
                    OnPropertyChanged("OpenOnSuccess");
                }
            }
        }

        /// <summary>
        /// Should PDF++2 convert each page to images before proceeding
        /// </summary>
        public bool ConvertToImages
        {
            get { return _converttoimages; }

            set
            {
                // Always notifies. DoWork reads it and runs ConvertToImagePDF before vector OCR,
                // rotation and stamping.
                _converttoimages = value;
                NotifyPropertyChanged("ConvertToImages");
            }
        }

        /// <summary>
        /// Should PDF++2 conform the filename so it's NEXT compliant
        /// </summary>
        public bool beaConformFilename { get; set; }

        #endregion PDFfile Stamp Interaction

        #region Commands

        /// <summary>
        /// Command to apply stamping/process the file 
        /// </summary>
        public ICommand ProcessPDFCommand { get; private set; }
        /// <summary>
        /// Cancels through worker.CancelAsync and is enabled only while the worker runs.
        /// </summary>
        public ICommand CancelCommand { get; private set; }
        public ICommand ChoosePDFCommand { get; private set; }
        public ICommand ReloadPDFCommand { get; private set; }
        public ICommand CheckPDFCorruptCommand { get; private set; }

        public ICommand ExportAnnotationsCommand { get; private set; }
        public ICommand ImportAnnotationsCommand { get; private set; }
        public ICommand RecreateLinkCommand { get;  private set; }

        public ICommand OpenInWordCommand { get; private set; }
        public ICommand SaveAsDocxCommand { get; private set; }

        #endregion Commands

        /// <summary>
        /// Only the given file and the two commands are wired. No workers, event handlers or other
        /// commands are created on this path, so only members that read pdfFile or these two
        /// commands are backed.
        /// </summary>
        public PDFStampViewModel(PDFfile pdffile, ICommand processPDFCommand, ICommand cancelCommand)
        {
            pdfFile = pdffile;
            ProcessPDFCommand = processPDFCommand;
            CancelCommand = cancelCommand;
        }

        public PDFStampViewModel()
        {
            // These subscriptions keep default values, list contents and the
            // availability-dependent command in step with configuration and the external link.
            Configuration.Instance.PropertyChanged += new PropertyChangedEventHandler(Configuration_PropertyChanged);
            BritetroCommunication.OnAvailabilityUpdate += BritetroCommunication_OnPing;
            pdfFile = new PDFfile();
            pdfFile.OriginalFileName = "";
            // Starting values: the resource first line, annex number 1, and a second line taken
            // from the "DefaultSecondline" setting when it is non-empty, otherwise the resource
            // company name.
            pdfFile.AnnexLine = Resources.Resources.DefaultFirstline;
            pdfFile.AnnexNumber = "1";
            if (config.getConfiguration("DefaultSecondline").Length > 0)
            {
                pdfFile.SecondLine = config.getConfiguration("DefaultSecondline");
            }
            else
            {
                pdfFile.SecondLine = Properties.Resources.dsCompanyName;
            }
            OpenOnSuccess = true;
            // The main worker reports progress and can be cancelled. When started from the UI
            // thread, ProgressChanged and RunWorkerCompleted are raised back on that thread.
            worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            // The analysis worker supports cancellation only; its single job is the low-resolution
            // image check.
            _analyseworker = new BackgroundWorker();
            _analyseworker.DoWork += new DoWorkEventHandler(_analyseworker_DoWork);
            _analyseworker.WorkerSupportsCancellation = true;


            // The process command toggles: it starts a run, or cancels one when pressed while
            // busy. Its can-execute test turns false once cancellation is pending.
            ProcessPDFCommand = new DelegateCommand(o => ToggleWorker(), ce => EnableProcessButton());
            CancelCommand = new DelegateCommand(o => worker.CancelAsync(), ce => IsRunning());
            // File-changing and annotation commands are blocked while a run is active, because the
            // run closes and repoints pdfFile.
            ChoosePDFCommand = new DelegateCommand(o => ChoosePDFDialog(), ce => !IsRunning());
            ReloadPDFCommand = new DelegateCommand(o => ReloadPDF(), ce => !IsRunning());
            CheckPDFCorruptCommand = new DelegateCommand(o => CheckPDFCorrupt(), ce => EnableProcessButton());

            ExportAnnotationsCommand = new DelegateCommand(o => ExportAnnotationsAsXfdfFile(), ce => !IsRunning());
            ImportAnnotationsCommand = new DelegateCommand(o => ImportAnnotationsFromXfdfFile(), ce => !IsRunning());

            RecreateLinkCommand = new DelegateCommand(o => RecreateLinks(), ce => !IsRunning());

            // Enabled only while the case-management link reports availability;
            // BritetroCommunication_OnPing re-queries it.
            AskBritetroForFilesCommand = new DelegateCommand(o => BritetroCommunication.AskBritetroForFiles(IPCFileAction.BritetroAskForFiles, sendersReference), ce => BritetroEnabled);

            // The Word commands need an idle worker, a source path, an installed Word and an
            // existing file.
            OpenInWordCommand = new DelegateCommand(o => OpenInWord(), ce => _wordEnabled());
            SaveAsDocxCommand = new DelegateCommand(o => SaveAsDocx(), ce => _wordEnabled());

            checkCommandlineParameters();

        }

        private void ExportAnnotationsAsJson()
        {
            // Exports the current annotations to a JSON file chosen in a save dialog.
            string filename = Toolbox.SaveDialog("annotations.json", ".json", "(*.json)|*.json");
            pdfFile.ExportAnnotationsAsJsonFile(filename);
        }

        private void ImportAnnotationsFromJson()
        {
            string filename = Toolbox.ChoosePDFDialog("(*.json)|*.json");
            // File.Exists returns false for null, so a dialog that returns no file imports
            // nothing.
            if (System.IO.File.Exists(filename))
            {
                pdfFile.ImportAnnotationsFromJsonFile(filename);
            }
        }

        private void ExportAnnotationsAsXfdfFile()
        {
            // Exports the annotations in XFDF form to a file chosen in a save dialog.
            string filename = Toolbox.SaveDialog("annotations.xfdf", ".xfdf", "(*.xfdf)|*.xfdf");
            pdfFile.ExportAnnotationsAsXfdfFile(filename);
        }

        private void ImportAnnotationsFromXfdfFile()
        {
            string filename = Toolbox.ChoosePDFDialog("(*.xfdf)|*.xfdf");
            // Uses the same guard as the JSON import: nothing is imported unless the chosen file
            // exists.
            if (System.IO.File.Exists(filename))
            {
                pdfFile.ImportAnnotationsFromXfdfFile(filename, 0, 1, -1, true);
            }
        }

        private void RecreateLinks()
        {
            // Delegates entirely to pdfFile.
            pdfFile.RecreateDocumentlinkFromWebLinks();
        }

        private void CheckPDFCorrupt()
        {
            // Only an existing file on disk is checked. The returned value is discarded, so any
            // visible outcome comes from IsPDFCorrupted itself.
            if (pdfFile.OriginalFullPathName != null && File.Exists(pdfFile.OriginalFullPathName))
            {
                _=pdfFile.IsPDFCorrupted();
            }
        }

        private bool _wordEnabled()
        {
            // All five conditions must hold, with the file existence check last.
            if (!IsRunning()
                && pdfFile != null
                && pdfFile.OriginalFullPathName != null
                && WordInteropHelper.IsWordInstalled()
                && File.Exists(pdfFile.OriginalFullPathName)) return true;
            return false;
        }

        private void OpenInWord()
        {
            // SaveAsDocx calls the same helper with true and a target file name.
            WordInteropHelper.OpenPdfInWord(pdfFile.OriginalFullPathName, false);
        }

        private void SaveAsDocx()
        {
            // The dialog suggests "docx" as the name. A null result skips the conversion.
            string filename = Toolbox.SaveDialog("docx", ".docx", "(*.docx)|*.docx");
            if (filename != null) WordInteropHelper.OpenPdfInWord(pdfFile.OriginalFullPathName, true, filename);
        }

        private void BritetroCommunication_OnPing(object sender, EventArgs e)
        {
            // Raised on each availability update so the request command's enabled state follows
            // the link.
            NotifyPropertyChanged("BritetroEnabled");
            ((DelegateCommand)AskBritetroForFilesCommand).RaiseCanExecuteChanged();
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Maps configuration changes onto this view-model. List properties are only
            // re-announced, while a new default annex line or second line is copied into the
            // current file, replacing the current choice. Other property names are ignored, apart
            // from PermanentStamps.
            if (e.PropertyName == "AnnexLines")
            {
                OnPropertyChanged("Annexlines");
                return;
            }
            if (e.PropertyName == "DefaultAnnexline")
            {
                AnnexLine = config.DefaultAnnexline;
                return;
            }
            if (e.PropertyName == "SecondLines")
            {
                OnPropertyChanged("Secondlines");
                return;
            }
            if (e.PropertyName == "DefaultSecondline")
            {
                SecondLine = config.DefaultSecondline;
                return;
            }
            if (e.PropertyName == "Templates")
            {
                OnPropertyChanged("Templates");
                return;
            }
            if (e.PropertyName == "PermanentStamps")
            {
                // Copies the configured permanent stamps onto the current file.
                pdfFile.PermanentStamps = config.PermanentStamps;
            }
        }

        /// <summary>
        /// Empty; called at the end of the default constructor.
        /// </summary>
        private void checkCommandlineParameters()
        {

        }

        private void ReloadPDF()
        {
            // Reloads from disk, then re-announces the page-based properties so the range bounds
            // follow a changed page count. The stored range itself is not reset.
            pdfFile.Reload();

            NotifyPropertyChanged("PageCount");
            NotifyPropertyChanged("PageRangeEnd");
            NotifyPropertyChanged("PageRangeStart");
            NotifyPropertyChanged("PageInformation");
        }

        private void ToggleWorker()
        {
            // Starting a run sets the button caption to the cancel text. A second press requests
            // cancellation and shows the cancelling caption until RunWorkerCompleted restores it.
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
                StampView.btnExecuteStamp.Content = Resources.Resources.UIButtonCancelProces;
            }
            else
            {
                worker.CancelAsync();
                StampView.btnExecuteStamp.Content = Resources.Resources.UIButtonCancelling;
            }
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFCommand).RaiseCanExecuteChanged();
        }

        private bool EnableProcessButton()
        {
            // Returns false while a cancellation is pending, so the button cannot be pressed again
            // during cancelling. The path needs more than four characters, so a bare ".pdf" (4
            // characters) is not enough.
            return !worker.CancellationPending && OriginalFullPathName != null && OriginalFullPathName.Length > 4;
        }

        private bool IsRunning()
        {
            return worker.IsBusy;
        }


        private void DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool thread. EasyPDFMethods reports progress through ProgressReporter and
            // polls WorkerCancelPending so it can stop early.
            EasyPDFMethods epdf = new EasyPDFMethods();
            epdf.ProgressUpdate += new EasyPDF.Reporting.EasyProgressEvent(ProgressReporter);
            epdf.delegateCancelPending = new EasyPDFMethods.DelegateCancellationPending(WorkerCancelPending);
            // Set when vector OCR covered every page, so the OCR scan inside ProcessPDF can be
            // skipped.
            bool MustOCROnlyOutliners = false;
            try
            {
                // Each Sentry breadcrumb records a stage reached, so an error report shows how far
                // the run got.
                SentrySdk.AddBreadcrumb("StampView->Do->YesDo", "action", data: new Dictionary<string, string> { { "pdfFile", pdfFile.OriginalFullPathName }, });

                // Stops pdfFile's background tasks, such as the low-resolution check, before the
                // pipeline changes the file.
                pdfFile.CancelBackgroundTasksAndWait();

                //####### Criminal Map ######
                if (CriminalLaw)
                {
                    // Rebuilt here so SecondLine matches the Criminal Map fields even if it was
                    // set elsewhere after they last changed.
                    SecondLine = "{ \"criminalact\": \"" + CriminalAct + "\", \"criminalactnumber\": \"" + CriminalActNumber + "\" }";
                }

                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;

                // Reset to 0. With the worker busy, this goes through ReportProgress.
                ProgressReporter(0, "");

                //#############################################################################
                //##########  Predone file modifications
                //#############################################################################
                if (AnalyseForRedaction && config.RedactEnabled)
                {
                    // Pre-steps run in a fixed order: redaction, image conversion, vector OCR,
                    // rotation, A4 resizing, then the page label. Steps that write a temp PDF
                    // point pdfFile at it, so each later step reads the previous step's output.
                    SentrySdk.AddBreadcrumb("StampView->Do->Redaction", "action");
                    string tmpfilename = Configuration.GetUniqTempFilename("pdf");

                    try
                    {
                        // The document is released also when a step throws.
                        using (PDFtronFile doc = new PDFtronFile(pdfFile.OriginalFullPathName, pdfFile.Password))
                        {
                            doc.delegateCancelPending = new PDFtronFile.DelegateCancellationPending(() => worker.CancellationPending);
                            SearchResults sr = new SearchResults();
                            // Annotations are turned into search results, and those areas are
                            // marked for redaction before saving to the temp file.
                            doc.ConvertAnnotations2SearchResults(sr);
                            doc.MarkForRedaction(sr);
                            doc.Save(tmpfilename, false);
                            doc.Close();
                        }

                        // The old document is closed before the path switches to the redacted
                        // copy.
                        pdfFile.Close();
                        pdfFile.OriginalFullPathName = tmpfilename;
                    }
                    catch (Exception ex)
                    {
                        // A failed redaction ends the run, so no unredacted copy is saved.
                        CommunicationService.submitErrorReport(ex, pdfFile);
                        throw;
                    }
                }
                if (ConvertToImages)
                {
                    SentrySdk.AddBreadcrumb("StampView->Do->ConvertToImages", "action");

                    ProgressReporter(0, "");

                    // The image version is written to a fresh temp file, and pdfFile is closed and
                    // repointed to it.
                    string tmpfilename = Configuration.GetUniqTempFilename("pdf");
                    // Unlike vector OCR, a failure of this step ends the whole run through the
                    // outer catch.
                    PDFtronFile doc = new PDFtronFile(OriginalFullPathName, pdfFile.Password);
                    doc.delegateCancelPending = new PDFtronFile.DelegateCancellationPending(() => worker.CancellationPending);
                    doc.ConvertToImagePDF(tmpfilename);
                    doc.Close();

                    pdfFile.Close();
                    pdfFile.OriginalFullPathName = tmpfilename;
                }

                if (pdfFile.MustOCRScan && OCRVectors)
                {
                    SentrySdk.AddBreadcrumb("StampView->Do->OCR-vector", "action");
                    try
                    {
                        string tmpfilename = Configuration.GetUniqTempFilename("pdf");
                        PDFtronFile doc = new PDFtronFile(pdfFile.OriginalFullPathName, pdfFile.Password);
                        doc.delegateCancelPending = new PDFtronFile.DelegateCancellationPending(() => worker.CancellationPending);
                        // OCRVectors returns the pages it processed. A null or empty result leaves
                        // the path untouched, and the pipeline continues with the previous file.
                        var pages = doc.OCRVectors(OCRLang);

                        if (pages!=null && pages.Count > 0)
                        {
                            doc.Save(tmpfilename, false);
                            doc.Close();
                            // Nulling doc keeps the Close below from running again after a save.
                            // When nothing was saved, that Close releases the document.
                            doc = null;
                            pdfFile.OriginalFullPathName = tmpfilename;
                            // For example, 10 of 10 pages done sets the flag, while 4 of 10 leaves
                            // it false so ProcessPDF still runs its OCR scan.
                            MustOCROnlyOutliners = (pages.Count == pdfFile.PageCount) ? true: false;
                        }
                        doc?.Close();
                    }
                    catch(Exception ex)
                    {
                        // Errors here are reported and swallowed, and the run continues without
                        // vector OCR.
                        CommunicationService.submitErrorReport(ex, pdfFile);
                    }
                }
                // Rotation runs only for a valid page list and a positive angle; an angle of 0
                // skips it.
                if (pdfFile.ValidatePagelist(RotatePageRange) && RotationAngle > 0)
                {
                    SentrySdk.AddBreadcrumb("StampView->Do->Rotate", "action");
                    pdfFile.RotatePages(RotatePageRange, RotationAngle);
                }
                if (pdfFile.MustResizeFirstPageToA4)
                {
                    SentrySdk.AddBreadcrumb("StampView->Do->ResizetoA4", "action");
                    string tmpfilename = Configuration.GetUniqTempFilename("pdf");
                    // Reads OriginalFullPathName, which returns pdfFile's current path, so it
                    // picks up output from the earlier steps.
                    PDFtronFile pdff = new PDFtronFile(OriginalFullPathName, pdfFile.Password);
                    PDFTronExtensions.ResizeToA4(pdff.Doc);
                    pdff.Save(tmpfilename, false);
                    pdff.Close();

                    pdfFile.Close();
                    pdfFile.OriginalFullPathName = tmpfilename;
                }

                if (MustSetPageLabel)
                {
                    SentrySdk.AddBreadcrumb("StampView->Do->SetPageLabel", "action");
                    // Sets the label from PageLabel, which defaults to 1, on the current file.
                    pdfFile.SetPageLabel(PageLabel);
                }
                //#############################################################################
                //#############################################################################

                SentrySdk.AddBreadcrumb("StampView->Do->ProcessPDF", "action");
                if (MustOCROnlyOutliners)
                {
                    pdfFile.MustOCRScan = false;
                }
                // pdfFile is passed by ref, so the call can replace the reference. The returned
                // value is the path of the processed output, which is null-checked below.
                string tmpOutputFile = epdf.ProcessPDF(ref pdfFile);
                if (MustOCROnlyOutliners)
                {
                    pdfFile.MustOCRScan = true;
                }
                pdfFile.Reload();
                GC.Collect();
                // After a cancellation, nothing is saved or opened.
                if (!worker.CancellationPending)
                {
                    string filename = null;
                    bool savedAsBritetro = false;

                    e.Result = tmpOutputFile;
                    

                    if (tmpOutputFile != null)
                    {
                        if (pdfFile.ConvertToPDFA)
                        {
                            SentrySdk.AddBreadcrumb("StampView->Do->ConvertToPDF/A", "action");

                            // When PDF/A conversion yields no existing file, the unconverted
                            // output is kept and the failed result is deleted.
                            string tmpPdfA = PDFtronFile.Convert2PDFA(tmpOutputFile, pdfFile.Password);
                            if (!string.IsNullOrWhiteSpace(tmpPdfA) && File.Exists(tmpPdfA))
                            {
                                tmpOutputFile = tmpPdfA;
                            }
                            else
                            {
                                Configuration.DeleteTempFile(tmpPdfA);
                            }
                        }
                        // A successful handover through SaveToBritetro replaces the save dialog.
                        // Otherwise the user picks a target, and the output is copied over the
                        // file that saveDialog created.
                        if (SaveToBritetro && BritetroCommunication.SaveToBritetro(tmpOutputFile, pdfFile.OriginalFileName, sendersReference))
                        {
                            filename = tmpOutputFile;
                            savedAsBritetro = true;
                        }
                        else
                        {
                            // saveDialog builds the suggested name from pdfFile, whose settings
                            // still describe this run.
                            filename = saveDialog(pdfFile);
                            if (filename != null)
                            {
                                File.Copy(tmpOutputFile, filename, true);
                            }
                        }
                    }
                    // The temp output is deleted unless it is the saved file, the current source,
                    // or was handed to SaveToBritetro.
                    if (tmpOutputFile != null && tmpOutputFile != filename && tmpOutputFile != pdfFile.OriginalFullPathName && File.Exists(tmpOutputFile) && !savedAsBritetro)
                    {
                        File.Delete(tmpOutputFile);
                        Configuration.DeleteTempFile(tmpOutputFile);
                    }

                    // The saved path becomes the result. It is null when no target was chosen.
                    e.Result = filename;

                    // Opens the saved file unless it was handed to SaveToBritetro.
                    if (OpenOnSuccess && !savedAsBritetro)
                    {
                        Toolbox.OpenFile(filename);
                    }
                }

            }
            catch (Exception)
            {
                e.Result = Resources.Resources.StatusError;
                // Rethrowing makes RunWorkerCompleted receive the exception in e.Error.
                throw;
            }
            finally
            {
                // Runs on success, error and cancellation alike. It disposes the document, clears
                // SaveAsFilename and re-announces the range for the next run.
                pdfFile.Dispose();
                pdfFile.SaveAsFilename = null;
                OnPropertyChanged("PageRangeStart");
                OnPropertyChanged("PageRangeEnd");
                GC.Collect();
            }

            // Reached only without an exception. Setting Cancel makes RunWorkerCompleted take its
            // cancelled branch.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Restores the start caption that ToggleWorker replaced.
            StampView.btnExecuteStamp.Content = Resources.Resources.UIButtonApplyStamp;
            if (e.Cancelled)
            {
                ProgressReporter(100, Resources.Resources.StatusCancelled);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
            }
            else if (e.Error != null)
            {
                // Exception types other than those below get no extra text, only the generic error
                // message.
                string errorText = "";
                // ErrorMsg carries the library's own message for display.
                if (e.Error is EasyPDFException ex)
                {
                    errorText = ex.ErrorMsg;
                }
                else if (e.Error is OutOfMemoryException)
                {
                    errorText = Resources.Resources.ErrorOutOfMemory;
                }
                else if (e.Error is IOException)
                {
                    errorText = Resources.Resources.ErrorFileInUse;
                }
                ProgressReporter(100, Resources.Resources.ErrorErrorOccured + " " + errorText);
                MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Error;
                // A failure to send the report is ignored, so the handler still goes on to
                // re-enable the commands.
                try
                {
                    // Sends the error report for the failed run.
                    CommunicationService.submitErrorReport(e.Error, pdfFile);
                }
                catch { } //######################## comm fail
            }
            else
            {
                ProgressReporter(100, Resources.Resources.StatusDone);
                // When the window is not active, the taskbar keeps the state set during the run.
                if (MainWindow.AppWindow.IsActive)
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
            }
            ((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ChoosePDFCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Progress from the manual user event (EasyPDF is only delegate)
        /// </summary>
        /// <param name="pct"></param>
        /// <param name="desc"></param>
        private void ProgressReporter(double pct, object desc)
        {
            // While the worker is busy, progress goes through ReportProgress so ProgressChanged
            // updates the bound properties on the UI thread; otherwise the properties are set
            // directly. The percentage is truncated; for example, 99.7 becomes 99.
            if (worker.IsBusy)
            {
                worker.ReportProgress((int)pct, desc.ToString());
            }
            else
            {
                CurrentProgress = (int)pct;
                // On this path desc is cast rather than converted, so it must be a string or null.
                CurrentProgressDescription = (string)desc;
            }
        }

        /// <summary>
        /// Progress from the EasyPDF>EasyPDFMethods>processPDFDocument(...)
        /// </summary>
        /// <param name="easyProgressReport"></param>
        private void ProgressReporter(EasyPDF.Reporting.EasyProgressReport easyProgressReport)
        {
            // Adapts the EasyPDF progress event to the overload above.
            ProgressReporter(easyProgressReport.ProgressPercent, easyProgressReport.GetProgressBarMessage());
        }

        /// <summary>
        /// Return whether BackGroundWorker has been cancelled or not
        /// </summary>
        /// <returns></returns>
        private bool WorkerCancelPending()
        {
            return worker.CancellationPending;
        }

        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            CurrentProgress = e.ProgressPercentage;
            // UserState here is always the string passed to ReportProgress.
            CurrentProgressDescription = e.UserState.ToString();
        }

        public int CurrentProgress
        {
            get
            {
                // The getter also drives the progress bar. A value of 0 during a run shows an
                // indeterminate bar and taskbar; any other value, or an idle worker, switches to
                // normal mode. Reading this property therefore touches the UI.
                if (currentProgress == 0 && worker.IsBusy)
                {
                    StampView.ProgressBarStamp.IsIndeterminate = true;
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
                }
                else
                {
                    StampView.ProgressBarStamp.IsIndeterminate = false;
                    MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Normal;
                }
                return currentProgress;
            }
            private set
            {
                if (currentProgress != value)
                {
                    currentProgress = value;
                    OnPropertyChanged("CurrentProgress");
                    // The taskbar value is a fraction; for example, 45 becomes 0.45.
                    MainWindow.AppWindow.TaskbarItemProgressValue = (double)(value) / 100;
                }
            }
        }

        /// <summary>
        /// return currentValue during state change
        /// </summary>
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
        /// Checks in the background whether the file contains low resolution images
        /// </summary>
        private void _analyseworker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the analysis worker's thread. The result is read through LowDPIImages.
            pdfFile.CheckIfFileContainsLowDPIImages(true);
        }

        #region Supporting Methods
        //
        // Supporting methods
        //

        /// <summary>
        /// Open OpenFileDialog to select a PDF to print or OCR from
        /// </summary>
        private string ChoosePDFDialog()
        {
            // Files that FileToPDF can convert are turned into a PDF first. The converted path
            // becomes the working file, while the source name is kept for display and for the
            // suggested output name.
            string filename = Toolbox.ChoosePDFDialog(FileToPDF.FileExtensionFilters);
            if (filename != null)
            {
                if (FileToPDF.IsFileConvertable(filename))
                {
                    string filenamePDF = FileToPDF.ConvertFileToPDF(filename,false,true, false);
                    OriginalFullPathName = filenamePDF;
                    OriginalFileName = Path.GetFileName(filename);
                    filename = filenamePDF;
                }
                else
                {
                    // Any other file must end in .pdf, compared case-insensitively. Otherwise null
                    // is returned and the current file stays loaded.
                    if (Path.GetExtension(filename).ToLower() != ".pdf") return null;
                    OriginalFullPathName = filename;
                }
                sendersReference = null; //new fresh file => new guids and all other things
                // This may close the file and open the binder window instead.
                CheckIfLegalBinderAndAskToOpen(pdfFile);
            }
            // Returns the path of the PDF now in use, or null.
            return filename;
        }

        public string saveDialog(PDFfile pdfFile)
        {
            // Builds a suggested name, then loops on the save dialog until a target can be created
            // or the dialog returns null.
            string filename = null;
            filename = Path.GetFileNameWithoutExtension(pdfFile.OriginalFileName);
            if (pdfFile.MustApplyStamp)
            {
                // With a stamp, the name gets an "AnnexLine AnnexNumber - " prefix unless it
                // already starts with them, compared case-insensitively, with up to three spaces,
                // underscores or hyphens between the two. For example, with line "Bilag" and
                // number "3", "bilag_3 contract" stays as it is and "contract" becomes "Bilag 3 -
                // contract".
                string pattern = "^(" + Regex.Escape(pdfFile.AnnexLine) + "[\\s_-]{0,3}?" + Regex.Escape(pdfFile.AnnexNumber) + ")";
                var regex = new Regex(pattern, RegexOptions.IgnoreCase);
                var m = regex.Match(filename);

                if (!m.Success)
                {
                    filename = pdfFile.AnnexLine + " " + pdfFile.AnnexNumber + " - " + filename;
                }
            }
            else if (pdfFile.MustApplyPageNumbers)
            {
                // The page-number suffix is added only when no stamp is applied.
                filename += "_pagenumber";
            }

            if (pdfFile.MustOCRScan)
            {
                // OCR adds "_ocr" in either case, giving for example "Bilag 3 - contract_ocr.pdf".
                filename += "_ocr";
            }
            filename = $"{filename}.pdf";

            // The conversion is applied to the suggestion before the dialog opens.
            if (beaConformFilename) filename = beAHelper.ConvertToBEAFilename(filename);

            // Holds the stream from a successful create, used to prove the target can be written.
            FileStream fs = null;
            do
            {
                // Toolbox.SaveDialog receives the suggestion and returns the chosen path or null;
                // null ends the loop.
                filename = Toolbox.SaveDialog(filename);
                if (filename != null)
                {
                    try
                    {
                        // Creating the file proves it can be written. It leaves an empty file,
                        // which the caller later overwrites with File.Copy.
                        fs = File.Create(filename);
                    }
                    catch (IOException)
                    {
                        Console.WriteLine("Could not get Stream for '" + filename + "'. Possibly in use");
                        string Processes = Resources.Resources.MsgBoxUkendt;
                        // Locking processes are looked up for the chosen target. Only the last
                        // process found is shown.
                        List<Process> LockingFiles = FileLockingInfo.GetProcessesLockingFile(filename);
                        // Only the last locking process found ends up in the message.
                        foreach (Process p in LockingFiles)
                        {
                            Processes = p.ToString();
                        }
                        MessageBox.Show(string.Format(Resources.Resources.MsgBoxFileInUse, filename, Processes));
                        // The next suggestion keeps only the file name plus "_"; for example,
                        // "C:\out\a.pdf" becomes "a_.pdf". The loop then reopens the dialog.
                        filename = Path.GetFileNameWithoutExtension(filename) + "_.pdf";
                        continue;
                    }
                    catch
                    {
                        Console.WriteLine("Could not get Stream for '" + filename + "'. Possibly in use");
                        MessageBox.Show("Could not get Stream for '" + filename + "'. Possibly in use");
                        filename = Path.GetFileNameWithoutExtension(filename) + "_.pdf";
                        continue;
                    }
                    break;
                }
            } while (filename != null);

            // The stream is released so the later copy can open the file.
            if (fs != null)
            {
                fs.Dispose();
                fs.Close();
            }

            return filename;
        }

        /// <summary>
        /// Check if loaded document is a LegalBinder and open it in the LegalBinder window
        /// </summary>
        /// <param name="pdff"></param>
        /// <returns></returns>
        public bool CheckIfLegalBinderAndAskToOpen(PDFfile pdff)
        {

            // Acts only when the LegalBinder feature is on and the file reports itself as a
            // binder.
            if (ConfigurationViewModel.instance.LegalBinderEnabled && pdff.IsLegalBinder == true)
            {
                string p = pdff.OriginalFullPathName;
                pdff.Close();
                // An empty path makes the setter close pdfFile and replace it with a blank one.
                OriginalFullPathName = ""; // This shoud trigger reloading in the viewers
                // No question is put to the user here. The binder window opens directly with the
                // saved path and is shown non-modally.
                Dialogs.LegalBinderWindow lb = new Dialogs.LegalBinderWindow(p);
                    lb.Owner = MainWindow.AppWindow; // For dialogues opened by dialogues, this is needed
                    lb.Show();
                    return true;
            }
            return false;
        }
        #endregion
    }
}
