/*
 * Drives the split screen: it holds one PDFfile, the split settings and the progress shown in the
 * view, and runs the split itself on a BackgroundWorker. Choosing a file resets the page range and
 * the destination folder. Reloading re-reads the file and, if the list of parts is empty, starts
 * an analysis on a separate worker that builds that list from bookmarks or from every Nth page
 * under the list's lock. The process command starts the split worker, which splits either by that
 * list or by a maximum file size, then hands the parts to the connected application or opens
 * Explorer at the first part. All progress goes through ProgressReporter, and state changes
 * refresh the commands' CanExecute so buttons follow whether the worker is busy.
 */
using EasyPDF;
using EasyPDF.InterProcessCommunication;
using EasyPDF.Reporting;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Resources;
using static PDFPlusPlus.Views.PDFSplitView;
using Sentry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Shell;

namespace PDFPlusPlus.ViewModels
{
	internal class PDFSplitViewModel : PDFBaseViewModel
	{
		/// <summary>
		/// Shared by the UI thread and both workers; the split worker disposes it when it finishes.
		/// </summary>
		private EasyPDF.PDFfile pdfFile;

		/// <summary>
		/// The split worker. Its IsBusy and CancellationPending decide which commands are enabled
		/// and how progress is delivered.
		/// </summary>
		private BackgroundWorker worker;

		private int currentProgress;

		private string currentProgressDescription;

		private bool openOnSuccess;

		private Configuration config = Configuration.Instance;


		/// <summary>
		/// Starts as the file system destination; see DestinationEnum for the one value that
		/// changes this.
		/// </summary>
		private string _destinationenum = "filesystem";

		private string _SplitDestionationDirectory;

		/// <summary>
		/// Number of pages per part for the "PerNthPage" pattern; CreateSplitList clamps it to at
		/// least 1.
		/// </summary>
		private int _splitNthPage = 1;

		private string _splitPatternEnum = "Bookmarks";

		private List<int> _splitmaxsizeitems;

		/// <summary>
		/// Maximum part size in megabytes. DoWork multiplies it by 1024 * 1024, so 60 becomes
		/// 62,914,560 bytes.
		/// </summary>
		private int _splitmaxsize = 60;

		/// <summary>
		/// 0 selects the split-by-list tab and 1 the split-by-size tab; see SplitByList and
		/// SplitBySize.
		/// </summary>
		private int _tabsplittypeindex;

		private bool _analyseInProgress;

		public string DestinationEnum
		{
			get
			{
				return _destinationenum;
			}
			set
			{
				_destinationenum = value;
				// Only the exact value "britetro" sends the parts to the connected application.
				// Every other value writes them to the file system.
				if (_destinationenum == "britetro")
				{
					SaveToBritetro = true;
				}
				else
				{
					SaveToBritetro = false;
				}
			}
		}

		public string SplitPatternEnum
		{
			get
			{
				return _splitPatternEnum;
			}
			set
			{
				// Only these two names are accepted. Any other value is ignored silently, and the
				// previous pattern stays in effect.
				List<string> knownPatterns = new List<string>
				{
					"Bookmarks",
					"PerNthPage"
				};
				if (knownPatterns.Contains(value))
				{
					_splitPatternEnum = value;
				}
			}
		}

		public PDFfile PdfFile
		{
			get
			{
				return pdfFile;
			}
		}

		public string OriginalFullPathName
		{
			get
			{
				return pdfFile.OriginalFullPathName;
			}
			set
			{
				// Nothing happens when the same path is set again, so the range and the list are
				// reset only on a real change.
				if (pdfFile.OriginalFullPathName != value)
				{
					pdfFile.OriginalFullPathName = value;
					OriginalFileName = Path.GetFileName(value);
					OnPropertyChanged("OriginalFullPathName");
					OnPropertyChanged("PageInformation");
					OnPropertyChanged("PageCount");
					// The range is reset to the whole document. PageCount is read only after the
					// new path has been stored in pdfFile.
					PageRangeStart = 1;
					PageRangeEnd = PageCount;
					OnPropertyChanged("PageRangeStart");
					OnPropertyChanged("PageRangeEnd");
					// Parts computed for the previous file are dropped, which also disables the
					// process button in list mode.
					if (pdfFile.SplitCollection != null)
					{
						pdfFile.SplitCollection.Clear();
					}
					// By default the parts are written next to the source file.
					SplitDestionationDirectory = Path.GetDirectoryName(value);
					((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
					((DelegateCommand)ResetSplitListCommand).RaiseCanExecuteChanged();
					if (MainWindow.AppWindow != null)
					{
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
					OnPropertyChanged("OriginalFileName");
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
				// A start of 0 or less, for example before any range has been set, is shown as
				// page 1.
				if (pdfFile.PageRangeStart <= 0)
				{
					return 1;
				}
				return pdfFile.PageRangeStart;
			}
			set
			{
				if (pdfFile.PageRangeStart != value)
				{
					pdfFile.PageRangeStart = value;
					OnPropertyChanged("PageRangeStart");
				}
			}
		}

		public int PageRangeEnd
		{
			get
			{
				// An end of 0 or less is shown as the last page. With 12 pages, a stored 0 reads
				// as 12.
				if (pdfFile.PageRangeEnd <= 0)
				{
					return PageCount;
				}
				return pdfFile.PageRangeEnd;
			}
			set
			{
				if (pdfFile.PageRangeEnd != value)
				{
					pdfFile.PageRangeEnd = value;
					OnPropertyChanged("PageRangeEnd");
				}
			}
		}

		public ObservableCollection<SplitData> SplitList
		{
			get
			{
				return pdfFile.SplitCollection;
			}
			set
			{
				// Moves the CollectionChanged handler from the old collection to the new one, so
				// only the current list refreshes the process button. It expects a non-null
				// collection.
				if (pdfFile.SplitCollection != value)
				{
					if (pdfFile.SplitCollection != null)
					{
						pdfFile.SplitCollection.CollectionChanged -= SplitCollection_CollectionChanged;
					}
					pdfFile.SplitCollection = value;
					pdfFile.SplitCollection.CollectionChanged += SplitCollection_CollectionChanged;
					NotifyPropertyChanged("SplitList");
					((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// Adding or removing parts changes whether the list-mode process button is enabled.
		/// </summary>
		private void SplitCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
		}

		public int SplitNthPage
		{
			get
			{
				return _splitNthPage;
			}
			set
			{
				_splitNthPage = value;
			}
		}

		public string SplitDestionationDirectory
		{
			get
			{
				return _SplitDestionationDirectory;
			}
			set
			{
				if (_SplitDestionationDirectory != value)
				{
					_SplitDestionationDirectory = value;
					OnPropertyChanged("SplitDestionationDirectory");
				}
			}
		}

		public int SplitMaxSize
		{
			get
			{
				return _splitmaxsize;
			}
			set
			{
				_splitmaxsize = value;
				OnPropertyChanged("SplitMaxSize");
			}
		}

		public List<int> SplitMaxSizeItems
		{
			get
			{
				// Built on first read with the choices 100, 60 and 20 megabytes, matching the
				// default of 60.
				if (_splitmaxsizeitems == null)
				{
					_splitmaxsizeitems = new List<int>();
					_splitmaxsizeitems.Add(100);
					_splitmaxsizeitems.Add(60);
					_splitmaxsizeitems.Add(20);
				}
				return _splitmaxsizeitems;
			}
			set
			{
				_splitmaxsizeitems = value;
			}
		}

		public bool OpenOnSuccess
		{
			get
			{
				return openOnSuccess;
			}
			set
			{
				if (openOnSuccess != value)
				{
					openOnSuccess = value;
					OnPropertyChanged("OpenOnSuccess");
				}
			}
		}

		public int TabSplitTypeIndex
		{
			get
			{
				return _tabsplittypeindex;
			}
			set
			{
				// SplitByList and SplitBySize are derived from this index, so their change notices
				// are raised here. Any index other than 0 or 1 makes both false, and DoWork then
				// takes neither branch.
				_tabsplittypeindex = value;
				NotifyPropertyChanged("TabSplitTypeIndex");
				NotifyPropertyChanged("SplitByList");
				NotifyPropertyChanged("SplitBySize");
				((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
			}
		}

		public bool SplitBySize => TabSplitTypeIndex == 1;

		public bool SplitByList => TabSplitTypeIndex == 0;

		public ICommand ProcessPDFCommand { get; private set; }

		public ICommand CancelCommand { get; private set; }

		public ICommand ChoosePDFCommand { get; private set; }

		public ICommand ReloadPDFCommand { get; private set; }

		public ICommand ResetSplitListCommand { get; private set; }

		public PDFSplitViewModel(PDFfile pdffile, ICommand processPDFCommand, ICommand cancelCommand)
		{
			pdfFile = pdffile;
			ProcessPDFCommand = processPDFCommand;
			CancelCommand = cancelCommand;
		}

		public PDFSplitViewModel()
		{
			// Availability pings from the connected application refresh BritetroEnabled and the
			// command that asks it for files.
			InterProcessCommunication.BritetroCommunication.OnAvailabilityUpdate += BritetroCommunication_OnPing;
			pdfFile = new EasyPDF.PDFfile();
			pdfFile.OriginalFileName = "";
			// An empty configured value falls back to the company name resource.
			if (config.getConfiguration("DefaultSecondline").Length > 0)
			{
				pdfFile.SecondLine = config.getConfiguration("DefaultSecondline");
			}
			else
			{
				pdfFile.SecondLine = Properties.Resources.dsCompanyName;
			}
			if (pdfFile.SplitCollection != null)
			{
				// Removing the handler before adding it keeps exactly one subscription.
				pdfFile.SplitCollection.CollectionChanged -= SplitCollection_CollectionChanged;
				pdfFile.SplitCollection.CollectionChanged += SplitCollection_CollectionChanged;
				// The analysis fills the list on its worker thread, under the list's lock.
				System.Windows.Data.BindingOperations.EnableCollectionSynchronization(pdfFile.SplitCollection, pdfFile.SplitCollection);
			}
			OpenOnSuccess = true;
			worker = new BackgroundWorker();
			worker.DoWork += DoWork;
			worker.ProgressChanged += ProgressChanged;
			worker.RunWorkerCompleted += RunWorkerCompleted;
			worker.WorkerReportsProgress = true;
			worker.WorkerSupportsCancellation = true;
			// The same command both starts and cancels the split; ToggleWorker decides by IsBusy.
			ProcessPDFCommand = new DelegateCommand(delegate
			{
				ToggleWorker();
			}, (object ce) => EnableProcessButton());
			CancelCommand = new DelegateCommand(delegate
			{
				// Cancel is enabled only while the split worker runs, and choosing or reloading a
				// file only while it does not.
				worker.CancelAsync();
			}, (object ce) => IsRunning());
			ChoosePDFCommand = new DelegateCommand(delegate
			{
				ChoosePDFDialog();
			}, (object ce) => !IsRunning());
			ReloadPDFCommand = new DelegateCommand(delegate
			{
				ReloadPDF();
			}, (object ce) => !IsRunning());
			AskBritetroForFilesCommand = new DelegateCommand(delegate
			{
				InterProcessCommunication.BritetroCommunication.AskBritetroForFiles(IPCFileAction.saveas, sendersReference);
			}, (object ce) => BritetroEnabled);
			// Rebuilding the list needs pages, so the command stays disabled until a file with a
			// page count is loaded.
			ResetSplitListCommand = new DelegateCommand(delegate
			{
				CreateSplitListDialog();
			}, (object ce) => PageCount > 0);
			checkCommandlineParameters();
		}

		private void BritetroCommunication_OnPing(object sender, EventArgs e)
		{
			NotifyPropertyChanged("BritetroEnabled");
			((DelegateCommand)AskBritetroForFilesCommand).RaiseCanExecuteChanged();
		}

		/// <summary>
		/// This runs on a background thread, yet CreateSplitList modifies the ObservableCollection,
		/// which is bound to the UI; the list's lock lets the grid follow it.
		/// </summary>
		private void DoWork_AnalyseForSplit(object sender, DoWorkEventArgs e)
		{
			// The lock object is the collection itself, the same object registered with
			// EnableCollectionSynchronization, so the bound grid reads the list under the same
			// lock.
			_analyseInProgress = true;
			lock (pdfFile.SplitCollection)
			{
				CreateSplitList();
			}
		}

		/// <summary>
		/// Runs once the analysis finishes; it refreshes the list binding and the process button,
		/// whose state depends on the list count.
		/// </summary>
		private void RunAnalyseForSplitWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			_analyseInProgress = false;
			OnPropertyChanged("SplitList");
			((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
			// Called after the analysis worker, not the split worker, has finished. Because the
			// split worker is not busy, this sets the progress properties directly. A failed
			// analysis is shown and reported instead of Ready.
			if (e.Error != null)
			{
				ProgressReporter(0.0, Resources.Resources.ErrorErrorOccured + " " + e.Error.Message);
				CommunicationService.submitErrorReport(e.Error, pdfFile);
			}
			else
			{
				ProgressReporter(0.0, Resources.Resources.Ready);
			}
			SplitView.ProgressBarStamp.IsIndeterminate = false;
		}

		private void AnalyseForSplit()
		{
			if (pdfFile != null && pdfFile.SplitCollection != null)
			{
				// The old parts are removed before the analysis starts.
				pdfFile.SplitCollection.Clear();
			}
			// A new worker is made for each analysis, so it never collides with the split worker's
			// state or handlers.
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += DoWork_AnalyseForSplit;
			backgroundWorker.RunWorkerCompleted += RunAnalyseForSplitWorkerCompleted;
			backgroundWorker.WorkerReportsProgress = false;
			backgroundWorker.WorkerSupportsCancellation = false;
			// If a split is still running, the analysis is not started and the list stays empty.
			if (!worker.IsBusy)
			{
				ProgressReporter(0.0, Resources.Resources.AnalysingPDF);
				SplitView.ProgressBarStamp.IsIndeterminate = true;
				backgroundWorker.RunWorkerAsync();
			}
		}

		private void checkCommandlineParameters()
		{
		}

		private void ReloadPDF()
		{
			pdfFile.Reload();
			NotifyPropertyChanged("PageCount");
			NotifyPropertyChanged("PageRangeEnd");
			NotifyPropertyChanged("PageRangeStart");
			NotifyPropertyChanged("PageInformation");
			// A reload keeps an existing list, so parts the user already has survive it; only an
			// empty list is rebuilt.
			if (SplitList.Count == 0)
			{
				AnalyseForSplit();
			}
		}

		private void ToggleWorker()
		{
			// Starting and cancelling change the button caption, and then all three commands
			// re-evaluate CanExecute against the new worker state.
			if (!worker.IsBusy)
			{
				worker.RunWorkerAsync();
				SplitView.btnExecuteSplit.Content = Resources.Resources.UIButtonCancelProces;
			}
			else
			{
				worker.CancelAsync();
				SplitView.btnExecuteSplit.Content = Resources.Resources.UIButtonCancelling;
			}
			((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
			((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
			((DelegateCommand)ChoosePDFCommand).RaiseCanExecuteChanged();
		}

		private bool EnableProcessButton()
		{
			// In list mode at least one part is needed. Otherwise a path longer than four
			// characters is required, so "a.pdf" passes. Both cases turn false as soon as
			// cancellation has been requested.
			if (TabSplitTypeIndex == 0 && SplitList != null)
			{
				return SplitList.Count() > 0 && !worker.CancellationPending;
			}
			return !worker.CancellationPending && OriginalFullPathName != null && OriginalFullPathName.Length > 4;
		}

		private bool IsRunning()
		{
			return worker.IsBusy;
		}

		/// <summary>
		/// Runs on the worker thread. e.Result ends up as the list of part paths, or as the
		/// StatusError string when handing the parts to the connected application fails.
		/// </summary>
		private void DoWork(object sender, DoWorkEventArgs e)
		{
			EasyPDFMethods easyPDFMethods = new EasyPDFMethods();
			easyPDFMethods.ProgressUpdate += ProgressReporter;
			easyPDFMethods.delegateCancelPending = WorkerCancelPending;
			try
			{
				// Records the chosen split settings as a breadcrumb before any work starts.
				SentrySdk.AddBreadcrumb("SplitView->Do->YesDo", "action", null, new Dictionary<string, string>
				{
					{
						"type",
						"split"
					},
					{
						"splitby",
						SplitPatternEnum
					},
					{
						"splitbylist",
						SplitList.Count().ToString()
					},
					{
						"splitbysize",
						SplitBySize.ToString()
					},
					{
						"splitmaxsize",
						SplitMaxSize.ToString()
					}
				});
				MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
				ProgressReporter(0.0, "");
				if (SplitByList)
				{
					if (SplitList != null && SplitList.Count() > 0)
					{
						foreach (SplitData split in SplitList)
						{
							// Clears the status text of every part left over from an earlier run.
							split.StatusString = "";
						}
						// Existing files are overwritten, and the split polls WorkerCancelPending
						// to stop early.
						List<string> parts = Helpers.PDFtronFile.SplitPDF(pdfFile, SplitDestionationDirectory, overrideExisting: true, WorkerCancelPending);
						if (SaveToBritetro)
						{
							if (!InterProcessCommunication.BritetroCommunication.SaveToBritetro(parts, null, sendersReference))
							{
								e.Result = Resources.Resources.StatusError;
							}
							else
							{
								e.Result = parts;
							}
						}
						else
						{
							// The first part's path is built from its ResultingFilename, and
							// ".pdf" is added if missing, so "Chapter1" becomes "Chapter1.pdf".
							string firstPart = Path.Combine(SplitDestionationDirectory, SplitList[0].ResultingFilename);
							if (Path.GetExtension(firstPart) != ".pdf")
							{
								firstPart += ".pdf";
							}
							Toolbox.OpenExplorer(firstPart);
							e.Result = parts;
						}
					}
				}
				else if (SplitBySize)
				{
					ProgressReporter(0.0, "");
					string basePath = null;
					// If either the folder or the file name is missing, basePath stays null and is
					// passed on that way.
					if (SplitDestionationDirectory != null && pdfFile.OriginalFileName != null)
					{
						basePath = Path.Combine(SplitDestionationDirectory, pdfFile.OriginalFileName);
					}
					// The split reports progress and polls for cancellation through these hooks on
					// pdfFile.
					pdfFile.delegateCancelPending = WorkerCancelPending;
					pdfFile.SplitProgressUpdate += ProgressReporter;
					List<string> parts = pdfFile.SplitByFilesize(SplitMaxSize * 1024 * 1024, basePath);
					if (SaveToBritetro)
					{
						if (!InterProcessCommunication.BritetroCommunication.SaveToBritetro(parts, null, sendersReference))
						{
							e.Result = Resources.Resources.StatusError;
						}
						else
						{
							e.Result = parts;
						}
					}
					else if (parts != null && parts.Count > 0)
					{
						string firstPart = parts[0];
						if (Path.GetExtension(firstPart) != ".pdf")
						{
							firstPart += ".pdf";
						}
						Toolbox.OpenExplorer(firstPart);
						e.Result = parts;
					}
				}
			}
			catch (Exception)
			{
				e.Result = Resources.Resources.StatusError;
				throw;
			}
			finally
			{
				// Runs on success, failure and cancellation alike, so the file is disposed after
				// each split.
				pdfFile.Dispose();
				pdfFile.SaveAsFilename = null;
				OnPropertyChanged("PageRangeStart");
				OnPropertyChanged("PageRangeEnd");
			}
			// Setting e.Cancel makes RunWorkerCompleted report Cancelled, whatever the split
			// returned.
			if (worker.CancellationPending)
			{
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Runs when the split worker ends and restores the caption. Cancellation is checked first,
		/// then errors, then the result.
		/// </summary>
		private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			SplitView.btnExecuteSplit.Content = Resources.Resources.UIButtonSplit;
			if (e.Cancelled)
			{
				ProgressReporter(100.0, Resources.Resources.StatusCancelled);
				MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
			}
			else if (e.Error != null)
			{
				string detail = "";
				// Only these three exception types add a detail; any other error shows just the
				// generic prefix.
				if (e.Error is EasyPDFException ex)
				{
					detail = ex.ErrorMsg;
				}
				else if (e.Error is OutOfMemoryException)
				{
					detail = Resources.Resources.ErrorOutOfMemory;
				}
				else if (e.Error is IOException)
				{
					detail = Resources.Resources.ErrorFileInUse;
				}
				ProgressReporter(100.0, Resources.Resources.ErrorErrorOccured + " " + detail);
				MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Error;
				// A failure while sending the error report is swallowed, so the UI still updates.
				try
				{
					CommunicationService.submitErrorReport(e.Error, pdfFile, "RunWorkerCompleted", 623);
				}
				catch
				{
				}
			}
			else
			{
				// A failed upload of the parts leaves StatusError as the result, which is shown
				// instead of done.
				ProgressReporter(100.0, Resources.Resources.StatusError.Equals(e.Result) ? e.Result : Resources.Resources.StatusDone);
				// If the window is not active, the taskbar state is left as it was.
				if (MainWindow.AppWindow.IsActive)
				{
					MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.None;
				}
			}
			((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
			((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
			((DelegateCommand)ChoosePDFCommand).RaiseCanExecuteChanged();
		}

		/// <summary>
		/// While the split worker is busy, progress goes through ReportProgress, so ProgressChanged
		/// sets the properties. Otherwise the properties are set directly. A null description
		/// becomes an empty string.
		/// </summary>
		private void ProgressReporter(double pct, object desc)
		{
			if (desc == null)
			{
				desc = "";
			}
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
		/// Adapts the progress events of EasyPDFMethods and PDFfile to the two-argument form.
		/// </summary>
		private void ProgressReporter(EasyProgressReport easyProgressReport)
		{
			ProgressReporter(easyProgressReport.ProgressPercent, easyProgressReport.GetProgressBarMessage());
		}

		/// <summary>
		/// Given to the split routines as a callback, so they can poll for cancellation while they
		/// run.
		/// </summary>
		private bool WorkerCancelPending()
		{
			return worker.CancellationPending;
		}

		private void ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			CurrentProgress = e.ProgressPercentage;
			CurrentProgressDescription = e.UserState.ToString();
		}

		public int CurrentProgress
		{
			get
			{
				return currentProgress;
			}
			private set
			{
				if (currentProgress != value)
				{
					// A progress of 0 while the worker runs is shown as indeterminate; any other
					// value gives a normal bar. The taskbar value is the percentage over 100, so
					// 45 gives 0.45.
					if (value == 0 && worker.IsBusy)
					{
						SplitView.ProgressBarStamp.IsIndeterminate = true;
						MainWindow.AppWindow.TaskbarItemProgressState = TaskbarItemProgressState.Indeterminate;
					}
					else
					{
						SplitView.ProgressBarStamp.IsIndeterminate = false;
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
			get
			{
				return currentProgressDescription;
			}
			private set
			{
				if (currentProgressDescription != value)
				{
					currentProgressDescription = value;
					OnPropertyChanged("CurrentProgressDescription");
				}
			}
		}

		private void ChoosePDFDialog()
		{
			string path = Toolbox.ChoosePDFDialog(null);
			// When a path is returned, it is loaded, and sendersReference is cleared, so later
			// parts are handed over without the earlier reference.
			if (path != null)
			{
				OriginalFullPathName = path;
				sendersReference = null;
			}
		}

		private void CreateSplitListDialog()
		{
			CreateSplitList();
		}

		private void CreateSplitList()
		{
			if (pdfFile.SplitCollection == null)
			{
				pdfFile.SplitCollection = new ObservableCollection<SplitData>();
			}
			// Removes the parts from the end, so the indexes of the items still left do not shift.
			for (int i = pdfFile.SplitCollection.Count - 1; i >= 0; i--)
			{
				pdfFile.SplitCollection.RemoveAt(i);
			}
			switch (SplitPatternEnum)
			{
			case "Bookmarks":
				pdfFile.AnalyseBookmarks();
				pdfFile.GenerateSplitListfromBookmarks();
				break;
			case "PerNthPage":
			{
				int firstPage = 1;
				// Clamped to at least 1 before the loop, because a value of 0 or less would never
				// advance firstPage and the loop would not end.
				SplitNthPage = Math.Max(1, SplitNthPage);
				// The do-while always adds at least one part. With 10 pages and SplitNthPage 3, it
				// builds "1-3", "4-6", "7-9" and finally "10-10", after which firstPage is 11 and
				// the loop ends.
				do
				{
					SplitData splitData = new SplitData();
					if (firstPage + SplitNthPage - 1 <= PageCount)
					{
						splitData.Pagelist = string.Format("{0}-{1}", firstPage, firstPage + SplitNthPage - 1);
						firstPage += SplitNthPage;
					}
					else
					{
						// The last part is cut short at the final page, and firstPage moves past
						// PageCount to end the loop.
						splitData.Pagelist = string.Format("{0}-{1}", firstPage, PageCount);
						firstPage = PageCount + 1;
					}
					pdfFile.SplitCollection.Add(splitData);
				}
				while (firstPage <= PageCount);
				break;
			}
			}
			NotifyPropertyChanged("SplitList");
			((DelegateCommand)ProcessPDFCommand).RaiseCanExecuteChanged();
		}
	}
}
