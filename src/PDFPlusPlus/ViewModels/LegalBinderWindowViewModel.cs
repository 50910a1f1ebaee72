/*
 * The legal binder window's view model, holding the current BinderDocument, the files it uses and
 * the commands bound to the tree grid. Row commands receive the grid as their parameter, act on
 * its selected EasyBookmark, and can run only while such a row is selected. Added documents become
 * PDFfile copies in BinderFiles and rows inserted into the binder. Open replaces the binder and
 * registers its rows' files. Save writes either to a chosen file or to a temp file passed back to
 * Britetro or SelveMex, depending on LastSavedTo. Edits made by the view are recorded for undo
 * through IJustDidMoveAround and IJustDidSetAValue. Unload disposes every registered file.
 */
using EasyPDF;
using EasyPDF.Helpers;
using EasyPDF.InterProcessCommunication;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.InterProcessCommunication;
using Syncfusion.UI.Xaml.TreeGrid;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// The legal binder window's state and commands. The row commands take the tree grid and act on
    /// its selected row.
    /// </summary>
    public class LegalBinderWindowViewModel : PDFBaseViewModel
    {
        private BinderDocument binder = new BinderDocument();
        /// <summary>
        /// Holds a clone, so editing the copied row afterwards leaves the clipboard unchanged.
        /// </summary>
        private EasyBookmark clipboard;
        /// <summary>
        /// The file target of a plain "save", set by Open and by each save to a file.
        /// </summary>
        private string savedPath;

        internal bool _showingTemplate = true;
        internal Dialogs.LegalBinderWindow _binderWindow;

        public event EventHandler SaveCompleted;

        public LegalBinderWindowViewModel()
        {
            // Chosen files are inserted after the selected row, or wherever Insert puts them when
            // nothing is selected.
            AddDocument = new DelegateCommand(grid => AddDocuments(Toolbox.ChoosePDFsDialog(), Selected(grid)));
            MoveUp = RowCommand(row => Binder.MoveUp(row));
            MoveDown = RowCommand(row => Binder.MoveDown(row));
            Indent = RowCommand(row => Binder.Indent(row));
            Outdent = RowCommand(row => Binder.Outdent(row));
            Copy = new DelegateCommand(grid => clipboard = Selected(grid)?.Clone(), grid => Selected(grid) != null);
            // The clone is taken before the row is removed from the list that holds it.
            Cut = new DelegateCommand(grid => { clipboard = Selected(grid).Clone(); Bookmarks.ListOf(Selected(grid)).Remove(Selected(grid)); }, grid => Selected(grid) != null);
            // Each paste inserts a fresh clone, so pasting twice gives two independent rows.
            Paste = new DelegateCommand(grid => Binder.Insert(clipboard.Clone(), Selected(grid)), grid => clipboard != null);
            UndoCommand = new DelegateCommand(o => Binder.UndoRedo.Undo());
            RedoCommand = new DelegateCommand(o => Binder.UndoRedo.Redo());
            OpenCommand = new DelegateCommand(path => Open((string)path));
            SaveCommand = new DelegateCommand(mode => Save((string)mode));
        }

        /// <summary>
        /// The operation's bool result is discarded.
        /// </summary>
        private DelegateCommand RowCommand(Func<EasyBookmark, bool> operation)
        {
            return new DelegateCommand(grid => operation(Selected(grid)), grid => Selected(grid) != null);
        }

        /// <summary>
        /// Returns null when the parameter is not an SfTreeGrid or its selection is not a bookmark.
        /// </summary>
        private static EasyBookmark Selected(object grid) => (grid as SfTreeGrid)?.SelectedItem as EasyBookmark;

        public BinderDocument Binder
        {
            get => binder;
            private set
            {
                binder = value;
                OnPropertyChanged(nameof(Binder));
                // Bookmarks is read from Binder, so both change notices are needed when the binder
                // is replaced.
                OnPropertyChanged(nameof(Bookmarks));
            }
        }

        public EasyBookmarks Bookmarks => Binder.TOC;

        public ObservableCollection<PDFfile> BinderFiles { get; } = new ObservableCollection<PDFfile>();

        internal UndeRedoLegalBinder UndoRedo => Binder.UndoRedo;

        public ICommand AddDocument { get; }
        public ICommand MoveUp { get; }
        public ICommand MoveDown { get; }
        public ICommand Indent { get; }
        public ICommand Outdent { get; }
        public ICommand Copy { get; }
        public ICommand Cut { get; }
        public ICommand Paste { get; }
        public ICommand UndoCommand { get; }
        public ICommand RedoCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand SaveCommand { get; }

        public bool SelveMexEnabled => SelveMexCommunication.IsSelveMexAvailable();

        /// <summary>
        /// Where the binder goes when saved: "britetro" after it came from there, else a file.
        /// </summary>
        public string LastSavedTo { get; set; }

        public int SelectedPagecount { get; set; }
        public long SelectedFilesize { get; set; }

        public bool AwaitingFiles { get; set; }
        public Action<InterProcessCommunicationObject> IPCFilesReceivedCallbacks { get; set; }
        public InterProcessCommunicationFileObject IPCLatestFileObject { get; set; }
        public string IPCProjectReference { get; set; }
        public string IPCLatestReference { get; set; }

        public void IJustDidMoveAround(UndoActionType type, EasyBookmark bookmark, EasyBookmarks origin, int originIndex, EasyBookmarks target = null, int targetIndex = -1)
        {
            Binder.RecordMove(type, bookmark, origin, originIndex, target, targetIndex);
        }

        /// <summary>
        /// Must be called after the property has changed, passing its old value; the new value is
        /// read now by reflection. For example, if a property changed from "A" to "B", undo sets
        /// "A" and redo sets "B". The name must be a public property of EasyBookmark.
        /// </summary>
        public void IJustDidSetAValue(EasyBookmark bookmark, string propertyName, object oldValue)
        {
            var property = typeof(EasyBookmark).GetProperty(propertyName);
            object newValue = property.GetValue(bookmark);
            Binder.UndoRedo.Push(new UndoRedoItem { UndoAction = () => property.SetValue(bookmark, oldValue), RedoAction = () => property.SetValue(bookmark, newValue) });
            Binder.IsModified = true;
        }

        /// <summary>
        /// The binder's own copy of the file, a PDF made from it when it is of another kind; null when it cannot be read.
        /// </summary>
        public PDFfile AddBinderFile(string path)
        {
            try
            {
                // The extension check ignores case. Other file types are converted, and a null or
                // empty conversion result makes the file unusable.
                string pdf = Path.GetExtension(path).ToLower() == ".pdf" ? path : FileToPDF.ConvertFileToPDF(path);
                if (string.IsNullOrEmpty(pdf))
                {
                    return null;
                }
                // The name of the original file is kept even when a converted PDF is used.
                var file = new PDFfile(pdf) { OriginalFileName = Path.GetFileName(path) };
                BinderFiles.Add(file);
                Binder.IsModified = true;
                return file;
            }
            catch (Exception ex)
            {
                // Any failure is reported and yields null, so a caller such as AddDocuments just
                // skips the file.
                CommunicationService.submitErrorReport(ex);
                return null;
            }
        }

        private void AddDocuments(string[] paths, EasyBookmark after)
        {
            // A cancelled dialog gives null paths, which adds nothing.
            foreach (string path in paths ?? new string[0])
            {
                PDFfile file = AddBinderFile(path);
                if (file != null)
                {
                    var row = new EasyBookmark();
                    row.PopulateByBestGuesses(file, false, Binder.HideAnnexColumn);
                    Binder.Insert(row, after);
                    // Each row becomes the next anchor, so choosing A then B after X gives X, A,
                    // B.
                    after = row;
                }
            }
        }

        private void Open(string path)
        {
            BinderDocument opened = BinderDocument.Open(path);
            // A file that is not a binder project only brings up a message and leaves the current
            // binder in place.
            if (opened == null)
            {
                InformationNofitication(string.Format(Resources.LegalBinder.UIBusyNotProjectFile, path));
                return;
            }
            Binder = opened;
            // The rows' files are registered so Unload disposes them.
            foreach (EasyBookmark row in Bookmarks.All().Where(r => r.File != null))
            {
                BinderFiles.Add(row.File);
            }
            savedPath = path;
            _showingTemplate = false;
        }

        /// <summary>
        /// "save" writes to the file the binder came from, asking for one the first time; any other
        /// mode asks. A binder from Britetro or SelveMex goes back there.
        /// </summary>
        private void Save(string mode)
        {
            string path = mode == "save" ? savedPath : null;
            // A binder from a partner program is saved to the temp folder under its file
            // description, with invalid characters replaced, even in "save" mode.
            if (LastSavedTo == "britetro" || LastSavedTo == "selvemex")
            {
                path = Path.Combine(Configuration.appTempFolder, Path.GetFileNameWithoutExtension(IPCLatestFileObject?.FileDescription ?? Resources.LegalBinder.DefaultBinderFilename).ReplaceInvalidFileNameChars() + ".pdf");
            }
            // The dialog is shown only when no path is known yet, and cancelling it ends the save.
            path = path ?? Toolbox.SaveDialog(Resources.LegalBinder.DefaultBinderFilename + ".pdf");
            if (path == null)
            {
                return;
            }
            Binder.Save(path);
            if (LastSavedTo == "britetro")
            {
                BritetroCommunication.SaveToBritetro(path, IPCLatestFileObject?.FileDescription, IPCLatestReference ?? IPCProjectReference);
            }
            else if (LastSavedTo == "selvemex")
            {
                SelveMexCommunication.SaveToSelveMex(path, IPCLatestFileObject?.FileDescription, IPCLatestReference ?? IPCProjectReference);
            }
            else
            {
                // Only saves to a file are remembered, so the next "save" writes there without
                // asking.
                savedPath = path;
            }
            SaveCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks whether to save, and answers through the callback once the caller has returned.
        /// </summary>
        public void AskSave(Action<MessageBoxResult> callback)
        {
            // The question is posted to the dispatcher, so it is asked only after the current call
            // has returned.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                callback(MessageBox.Show(Resources.LegalBinder.DialogSaveProjectBeforeClose, Resources.LegalBinder.UIbinder, MessageBoxButton.YesNoCancel))));
        }

        public void InformationNofitication(string message)
        {
            MessageBox.Show(message, Resources.LegalBinder.UIbinder);
        }

        /// <summary>
        /// Every file the binder registered is disposed before the list is emptied.
        /// </summary>
        public void Unload()
        {
            foreach (PDFfile file in BinderFiles)
            {
                file.Dispose();
            }
            BinderFiles.Clear();
            _binderWindow = null;
        }
    }
}
