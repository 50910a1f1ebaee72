/*
 * Code-behind for the legal binder editor. It is an SfTreeGrid of EasyBookmark rows bound to the
 * view model's Binder.TOC, and rows are nested through each bookmark's Children. It wires the two
 * custom grid controllers, then handles row moves, file and folder drops, menu insertions and cell
 * edits. Edits and view-node changes are reported to the view model for undo and for the modified
 * flag. A WM_COPYDATA hook takes files from another program, either as the answer to a request or
 * unasked. Closing is cancelled until the user decides on saving. The Closed handler then disposes
 * the grid and unloads the view model.
 */
using EasyPDF;
using EasyPDF.InterProcessCommunication;
using PDFPlusPlus.InterProcessCommunication;
using EasyPDF.Helpers;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Syncfusion.Windows.Shared;
using Path = System.IO.Path;
using DropPosition = Syncfusion.UI.Xaml.TreeGrid.DropPosition;
using System.Windows.Threading;
using System.Collections.Generic;
using PDFPlusPlus.Resources;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.UI.Xaml.TreeGrid.Helpers;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;
using System.Collections.Specialized;
using PDFPlusPlus.Helpers;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Collections.ObjectModel;
#pragma warning disable 1591

// ReSharper disable once CheckNamespace
namespace PDFPlusPlus.Dialogs
{
    /// <summary>
    /// Interaction logic for LegalBinderWindow.xaml
    /// </summary>
    public partial class LegalBinderWindow
    {
        /// <summary>
        /// Taken from the DataContext that XAML creates. It is set to null in the Closed handler,
        /// so handlers that run after the window closes see null.
        /// </summary>
        private LegalBinderWindowViewModel legalBinderViewModel;
        /// <summary>
        /// The cell value captured when editing begins. The end-edit handler compares the new value
        /// with it and passes it to undo as the old value, then resets it to null.
        /// </summary>
        private object _currentCellBeforeEdit;
        private bool _justClose;
        /// <summary>
        /// The last DataObject that HandleFileDrop processed. The same object passed in again is
        /// ignored, so one drop that reaches both drop handlers adds its files only once.
        /// </summary>
        private DataObject lastDataObject;
        /// <summary>
        /// Set to true once a column sort has reordered the bookmark collections. The next drag
        /// start, drag over or SomethingChanged notification clears the grid's sort descriptions
        /// and sets it back to false.
        /// </summary>
        private bool _issorted;
        private TreeGridCell prevcell;
        /// <summary>
        /// Backing field of SelectedPagecount. The selection handler writes the page count to the
        /// view model instead.
        /// </summary>
        private int _selectedpagecount;

        /// <summary>
        /// Static, so each window that reaches OnSourceInitialized overwrites it with its own
        /// handle.
        /// </summary>
        public static IntPtr WindowHandle { get; private set; }

        /// <summary>
        /// Holds the number of nodes in the last internal drop, as set by TreeGrid_PreviewDrop. It
        /// starts at -1, which means no such drop yet.
        /// </summary>
        private int _incomingMoves = -1;

        /// <summary>
        /// The custom controllers must be assigned before their events are subscribed, because the
        /// Drop, DragStart and DragOver handlers attach to those new instances. IsModified is
        /// cleared last, so the binder starts unmodified whatever the setup did.
        /// </summary>
        public LegalBinderWindow()
        {
            InitializeComponent();
            legalBinderViewModel = DataContext as LegalBinderWindowViewModel;
            Closed += TOCBookmarkDialog_Closed;
            Closing += TOCBookmarkDialog_Closing;

            // Replaces the stock row drag-drop controller with the extended one that filters files
            // and hides the popup over the Filename column.
            treeGrid.RowDragDropController = new GridRowDragDropControllerExt();
            treeGrid.RowDragDropController.CanAutoExpand = true;
            treeGrid.RowDragDropController.Drop += TreeGridInternal_Drop;
            treeGrid.RowDragDropController.DragStart += RowDragDropController_DragStart;
            treeGrid.RowDragDropController.DragOver += RowDragDropController_DragOver;

            treeGrid.PreviewDrop += TreeGrid_PreviewDrop;
            treeGrid.Drop += TreeGrid_Drop;
            treeGrid.DragOver += TreeGrid_DragOver;

            // The extended selection controller turns keyboard shortcuts into view-model commands.
            treeGrid.SelectionController = new GridSelectionControllerExt(treeGrid);
            legalBinderViewModel.Binder.IsModified = false;
        }

        /// <summary>
        /// Runs the default constructor first, so the view model and the grid exist before
        /// OpenCommand is executed. Only the first file in the IPC object is opened, and only if
        /// that file exists. Otherwise the window opens empty and no references are stored.
        /// </summary>
        public LegalBinderWindow(InterProcessCommunicationObject IPCObject) : this()
        {
            if (IPCObject != null)
            {
                if (IPCObject.Files.Count > 0 && File.Exists(IPCObject.Files[0].FullFilePath))
                {
                    // Dialog is already initiated

                    legalBinderViewModel.OpenCommand.Execute(IPCObject.Files[0].FullFilePath);
                    // The sender's reference becomes both the project reference and the latest
                    // reference. Later IPC requests and AddDocumentsFromIPC read these values.
                    legalBinderViewModel.IPCLatestFileObject = IPCObject.Files[0];
                    legalBinderViewModel.IPCProjectReference = IPCObject.Reference;
                    legalBinderViewModel.IPCLatestReference = IPCObject.Reference;
                    // Since this is IPC, the binder is sent back to the program it came from
                    if (legalBinderViewModel.BritetroEnabled)
                    {
                        // The first enabled integration decides where the binder goes on save.
                        // When neither is enabled, LastSavedTo keeps the view model's value.
                        legalBinderViewModel.LastSavedTo = "britetro";
                    }
                    else if (legalBinderViewModel.SelveMexEnabled)
                    {
                        legalBinderViewModel.LastSavedTo = "selvemex";
                    }
                }
            }
        }

        /// <summary>
        /// A null path or a path that does not exist opens nothing and leaves an empty binder.
        /// </summary>
        public LegalBinderWindow(string initialFileToOpen) : this()
        {
            if (initialFileToOpen != null)
            {
                if (File.Exists(initialFileToOpen))
                {
                    // Dialog is already initiated
                    legalBinderViewModel.OpenCommand.Execute(initialFileToOpen);
                }
            }
        }

        /// <summary>
        /// The window's HWND exists only from this point on, so the hook that receives WM_COPYDATA
        /// is added here and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(OnWndProc);
            WindowHandle = source.Handle;
        }

        /// <summary>
        /// Forwards to the view model's flag. While it is true and a callback is set,
        /// HandleIPCObject hands arriving files to that callback and does not add them directly.
        /// </summary>
        internal bool AwaitingFiles
        {
            get => legalBinderViewModel.AwaitingFiles; set => legalBinderViewModel.AwaitingFiles = value;
        }

        /// <summary>
        /// The return value becomes the reply to the sending process. CloseProgram gets READY, Ping
        /// and AskPushableEntity get the Binder entity value, and everything else gets zero.
        /// Messages other than WM_COPYDATA, and copy-data of another type, are left unhandled for
        /// default processing.
        /// </summary>
        private IntPtr OnWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var result = IntPtr.Zero;

            // Check incoming messages for IPC, this should probably be dependent on the type of incoming object
            if (msg == Win32.WM_COPYDATA)
            {
                try
                {
                    var cds = EasyPDF.InterProcessCommunication.CopyDataMessage.LParamToCopyDataStruct(lParam);

                    // Both values are cast to short, so only their low 16 bits are compared when
                    // deciding whether the message is meant for the binder window.
                    if ((short) cds.DwData == (short) InterProcessCommunicationType.BinderWindow)
                    {
                        if (InterProcessCommunicationObject.TryParse(cds, out var ipcObject))
                        {
                            if (ipcObject != null)
                            {
                                // The sender's handle and version are stored in statics before the
                                // action runs, so later replies go to the most recent sender.
                                BritetroCommunication.LastReceiveHandle = ipcObject.SendersHandle;
                                BritetroCommunication.LastVersionNumber = ipcObject.VersionNumber;

                                switch (ipcObject.Action)
                                {
                                    case IPCAction.Full:
                                        HandleIPCObject(ipcObject);
                                        break;
                                    case IPCAction.CloseProgram:
                                        result = new IntPtr((int)IPCProgramCloseStatus.READY);
                                        break;
                                    case IPCAction.Ping:
                                        result = new IntPtr((int)IPCProgramPushEntities.Binder);
                                        break;
                                    case IPCAction.AskPushableEntity:
                                        result = new IntPtr((int)IPCProgramPushEntities.Binder);
                                        break;
                                    default:
                                        break;
                                }

                                // Send a ping, probably not needed
                                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    BritetroCommunication.PingReceived(ipcObject.SendersHandle);
                                }), null);

                                // handled is set only after an object has parsed and is non-null.
                                // A message that fails to parse still goes to default processing.
                                handled = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {

                    // Errors are reported and not rethrown, so no exception leaves the window
                    // procedure.
                    EasyPDF.CommunicationService.submitErrorReport(e, null, "OnWndProc");
                }
            }

            return result;
        }

        /// <summary>
        /// Only the Full action with at least one file does anything. The other actions are
        /// answered in OnWndProc, and this switch ignores them. The file handling is queued on the
        /// dispatcher, so it runs after the message has been processed.
        /// </summary>
        public void HandleIPCObject(InterProcessCommunicationObject ipcObject)
        {
            try
            {
                switch (ipcObject.Action)
                {
                    case IPCAction.Full:
                        if (ipcObject.Files != null)
                        {
                            if (ipcObject.Files.Count > 0)
                            {
                                var fromProgram = EasyPDF.InterProcessCommunication.Helpers.GetProcessNameByWindowHandle(ipcObject.SendersHandle);

                                // Setting Topmost to true and then back to false brings the window
                                // in front of others without leaving it always on top.
                                Topmost = true;
                                Topmost = false;
                                Focus();

                                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    // Files count as requested only when the flag is set and a
                                    // callback exists. In any other case they are treated as
                                    // unasked for and inserted at the current selection.
                                    if (AwaitingFiles && legalBinderViewModel.IPCFilesReceivedCallbacks != null)
                                    {
                                        // Invoke callback
                                        legalBinderViewModel.IPCFilesReceivedCallbacks?.Invoke(ipcObject);

                                        // If this is a project, update reference only if no ref are set
                                        if (string.IsNullOrWhiteSpace(legalBinderViewModel.IPCProjectReference))
                                            legalBinderViewModel.IPCLatestReference = ipcObject.Reference;
                                    }
                                    else
                                    {
                                        // Our own file action
                                        AddDocumentsFromIPC(ipcObject);
                                    }
                                }), null);
                            }
                        }
                        break;
                    case IPCAction.SetAwaitingCreateSaveFile:
                        break;
                    case IPCAction.CloseProgram:
                        break;
                    case IPCAction.Ping:
                        break;
                    case IPCAction.AskPushableEntity:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                EasyPDF.CommunicationService.submitErrorReport(e, null, "HandleIPCObject");
            }
        }

        private void TreeGridView_CurrentChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Removes the bookmark from its own parent list, then inserts it at the index the target
        /// row had before the removal. Example: siblings [a,b,c,d]. Moving a onto c gives
        /// [b,c,a,d], so a ends up after c. Moving d onto b gives [a,d,b,c], so d ends up before b.
        /// BeginInit and EndInit batch the grid refresh.
        /// </summary>
        private void MoveNode(int fromRowIndex, int toRowIndex, SfTreeGrid paramTreeGrid = null)
        {
            if (paramTreeGrid == null)
                paramTreeGrid = treeGrid;

            TreeNode node = TreeGridIndexResolver.GetNodeAtRowIndex(paramTreeGrid, fromRowIndex);
            EasyBookmark bookmark = node.Item as EasyBookmark;
            EasyBookmarks sourceList = null;
            if (node.ParentNode != null)
                sourceList = ((EasyBookmark) node.ParentNode.Item).Children;
            else
                sourceList = legalBinderViewModel.Binder.TOC;

            TreeNode targetNode = TreeGridIndexResolver.GetNodeAtRowIndex(paramTreeGrid, toRowIndex);
            EasyBookmarks targetList = null;
            if (targetNode.ParentNode != null)
                targetList = ((EasyBookmark)targetNode.ParentNode.Item).Children;
            else
                targetList = legalBinderViewModel.Binder.TOC;

            int targetListIndex = targetList.IndexOf((EasyBookmark)targetNode.Item);

            paramTreeGrid.BeginInit();

            sourceList.Remove(bookmark);
            targetList.Insert(targetListIndex, bookmark);

            paramTreeGrid.EndInit();
        }

        /// <summary>
        /// Turns changes to the grid's view nodes into undo records on the view model. It does
        /// nothing while undo or redo is running, so replaying an action records no new entries.
        /// Only the first item of NewItems or OldItems is considered.
        /// </summary>
        private void TreeGridView_NodeCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var lbvm = (LegalBinderWindowViewModel)this.DataContext;

            if (lbvm.UndoRedo.UndoRedoInProces)
                return;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    var node = e.NewItems[0] as TreeNode;
                    var bookmark = node?.Item as EasyBookmark;

                    EasyBookmarks target;

                    if (node.ParentNode != null)
                        target = ((EasyBookmark)node.ParentNode.Item).Children;
                    else
                        target = ((LegalBinderWindowViewModel)this.DataContext).Binder.TOC;

                    var targetIndex = target.IndexOf(bookmark);

                    // An addition records only where the item now sits. The origin is null and the
                    // origin index is -1.
                    lbvm.IJustDidMoveAround(UndoActionType.AddItem, bookmark, null, -1, target, targetIndex);
                    break;
                }


                // The origin and target lists are each the parent's Children, or Binder.TOC for a
                // top-level node.
                case NotifyCollectionChangedAction.Move: // Not used by collection, can be used externally from controllers
                {
                    var oldItem = e.OldItems[0] as TreeNode;
                    var bookmark = oldItem?.Item as EasyBookmark;

                    EasyBookmarks origin;

                    if (oldItem.ParentNode != null)
                        origin = ((EasyBookmark)oldItem.ParentNode.Item).Children;
                    else
                        origin = ((LegalBinderWindowViewModel)this.DataContext).Binder.TOC;

                    var newItem = e.NewItems[0] as TreeNode;
                    EasyBookmarks target;

                    if (newItem.ParentNode != null)
                        target = ((EasyBookmark)newItem.ParentNode.Item).Children;
                    else
                        target = ((LegalBinderWindowViewModel)this.DataContext).Binder.TOC;

                    var targetIndex = target.IndexOf(bookmark);

                    // The origin index is worked back from the current index and the distance
                    // moved. Example: the item now sits at target index 4, the new starting index
                    // is 6 and the old one is 3, so the origin index is 4 - (6 - 3) = 1.
                    var originIndex = targetIndex - (e.NewStartingIndex - e.OldStartingIndex);
                    
                    lbvm.IJustDidMoveAround(UndoActionType.MoveItem, bookmark, origin, originIndex, target, targetIndex);

                    break;
                }

                // The node has already left the view, so its old index in the origin list is
                // rebuilt from the row that now sits at the removed position.
                case NotifyCollectionChangedAction.Remove:
                {
                    var oldItem = e.OldItems[0] as TreeNode;
                    var bookmark = oldItem?.Item as EasyBookmark;

                    EasyBookmarks origin;

                    if (oldItem.ParentNode != null)
                        origin = ((EasyBookmark)oldItem.ParentNode.Item).Children;
                    else
                        origin = ((LegalBinderWindowViewModel)this.DataContext).Binder.TOC;

                    TreeNode nodeAtRemovedIndex;
                    // The row index is clamped between 1 and the view node count, so a removal at
                    // the very top or the very end still yields a node.
                    nodeAtRemovedIndex = TreeGridIndexResolver.GetNodeAtRowIndex(this.treeGrid, Math.Min(Math.Max(1, e.OldStartingIndex), this.treeGrid.View.Nodes.Count));

                    // Climbs from that row towards the root until it reaches a node no deeper than
                    // the removed item, stopping early at a top-level node.
                    while (nodeAtRemovedIndex.Level > oldItem.Level)
                    {
                        if (nodeAtRemovedIndex.ParentNode == null)
                            break;

                        nodeAtRemovedIndex = nodeAtRemovedIndex.ParentNode;
                    }

                    // Stays -1 when none of the cases below matches, and the undo record then
                    // holds -1 as the origin index.
                    int originIndex = -1;

                    if (nodeAtRemovedIndex == oldItem.ParentNode)
                    {
                        // When the node reached is the removed item's parent, the item was that
                        // parent's first child, so index 0 is recorded.
                        originIndex = 0;
                    }
                    else
                    {
                        if (nodeAtRemovedIndex.ParentNode != null)
                        {
                            if (nodeAtRemovedIndex.ParentNode == oldItem.ParentNode)
                            {
                                // A sibling under the same parent precedes the removed item, so
                                // the item's old index is one past that sibling's index.
                                originIndex = origin.IndexOf((EasyBookmark)nodeAtRemovedIndex.Item) + 1;
                            }
                            else
                            {
                                // Otherwise the row one further down is examined with the same
                                // clamping.
                                nodeAtRemovedIndex = TreeGridIndexResolver.GetNodeAtRowIndex(this.treeGrid,
                                                         Math.Min(Math.Max(1, e.OldStartingIndex + 1),
                                                             this.treeGrid.View.Nodes.Count));
                                if (nodeAtRemovedIndex.ParentNode != null)
                                {
                                    if (nodeAtRemovedIndex.ParentNode == oldItem.ParentNode)
                                    {
                                        originIndex = origin.IndexOf((EasyBookmark) nodeAtRemovedIndex.Item) + 1;
                                    }
                                }
                                else if (origin == lbvm.Binder.TOC)
                                {
                                    originIndex =
                                        origin.IndexOf((EasyBookmark) nodeAtRemovedIndex.Item);
                                }
                            }
                        }
                        else if (origin == lbvm.Binder.TOC)
                        {
                            // A top-level neighbour of a top-level item: the item's old index is
                            // one past that neighbour's index in Binder.TOC.
                            originIndex =
                                origin.IndexOf((EasyBookmark) nodeAtRemovedIndex.Item) + 1;
                        }
                    }


                    lbvm.IJustDidMoveAround(UndoActionType.RemoveItem, bookmark, origin, originIndex);

                    break;
                }

                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
            }
        }


        /// <summary>
        /// Column 0 maps to Date, column 1 to Annex and column 2 to Title. Edits in any other
        /// column store null as the old value.
        /// </summary>
        private void TreeGrid_OnCurrentCellBeginEdit(object sender, TreeGridCurrentCellBeginEditEventArgs e)
        {
            if (sender is SfTreeGrid treeGrid)
            {
                _currentCellBeforeEdit = null;

                var node = TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, e.RowColumnIndex.RowIndex);

                if (node != null)
                {
                    switch (e.RowColumnIndex.ColumnIndex)
                    {
                        case 0:
                            _currentCellBeforeEdit = (node.Item as EasyBookmark)?.Date;
                            break;
                        case 1:
                            _currentCellBeforeEdit = (node.Item as EasyBookmark)?.Annex;
                            break;
                        case 2:
                            _currentCellBeforeEdit = (node.Item as EasyBookmark)?.Title;
                            break;
                        default:
                            break;
                    }

                }
            }
        }

        /// <summary>
        /// Reads the same column mapping after the edit. Values are compared as strings, so only a
        /// change in the text marks the binder modified and records an undo entry with the old
        /// value. Exceptions are swallowed, but the stored old value is still reset afterwards.
        /// </summary>
        private void TreeGrid_OnCurrentCellEndEdit(object sender, CurrentCellEndEditEventArgs e)
        {
            try
            {
                if (sender is SfTreeGrid treeGrid)
                {
                    object currentCellAfterEdit = null;
                    var propertyName = "";
                    var node = TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, e.RowColumnIndex.RowIndex);

                    if (node != null)
                    {
                        switch (e.RowColumnIndex.ColumnIndex)
                        {
                            case 0:
                                currentCellAfterEdit = (node.Item as EasyBookmark)?.Date;
                                propertyName = nameof(EasyBookmark.Date);
                                break;
                            case 1:
                                currentCellAfterEdit = (node.Item as EasyBookmark)?.Annex;
                                propertyName = nameof(EasyBookmark.Annex);
                                break;
                            case 2:
                                currentCellAfterEdit = (node.Item as EasyBookmark)?.Title;
                                propertyName = nameof(EasyBookmark.Title);
                                break;
                            default:
                                break;
                        }

                        // Example: an Annex that goes from null to "" counts as a change, because
                        // null?.ToString() is null and "" is not. Two equal dates count as
                        // unchanged.
                        if (_currentCellBeforeEdit?.ToString() != currentCellAfterEdit?.ToString())
                        {
                            legalBinderViewModel.Binder.IsModified = true;
                            legalBinderViewModel._showingTemplate = false;
                            legalBinderViewModel.IJustDidSetAValue((EasyBookmark)node.Item, propertyName,
                                _currentCellBeforeEdit);
                        }
                    }
                }
            }
            catch
            {
            }

            _currentCellBeforeEdit = null;
        }

        private void TOCBookmarkDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The view's node and current-item events are subscribed on Loaded, and the view model
            // gets a back-reference to this window at the same time.
            treeGrid.View.NodeCollectionChanged += TreeGridView_NodeCollectionChanged;
            treeGrid.View.CurrentChanged += TreeGridView_CurrentChanged;
            ((LegalBinderWindowViewModel)DataContext)._binderWindow = this;
        }

        /// <summary>
        /// When the binder is modified, the first close is cancelled and the user is asked whether
        /// to save. A Cancel answer, or any answer other than Yes or No, leaves the window open.
        /// </summary>
        private void TOCBookmarkDialog_Closing(object sender, CancelEventArgs e)
        {
            if (!_justClose && legalBinderViewModel.Binder.IsModified)
            {
                Action<MessageBoxResult> action = messageBoxResult =>
                {
                    switch (messageBoxResult)
                    {
                        case MessageBoxResult.Yes:
                            // With Yes, Close is called again once the save has completed.
                            // _justClose lets that second close pass without asking again.
                            legalBinderViewModel.SaveCompleted += (s, args) =>
                            {
                                _justClose = true;
                                Close();
                            };
                            legalBinderViewModel.SaveCommand.Execute("save");
                            break;
                        case MessageBoxResult.No:
                            _justClose = true;
                            Close();
                            break;
                        default:
                            break;
                    }
                };

                legalBinderViewModel.AskSave(action);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Disposes the view and the grid, unloads the view model and clears DataContext, then
        /// forces a collection. The owner window is brought to the front and given focus, with the
        /// same Topmost toggle used elsewhere.
        /// </summary>
        private void TOCBookmarkDialog_Closed(object sender, EventArgs e)
        {
            //The text entry popup has a bug with memory release
            treeGrid.View.Dispose();
            treeGrid.Dispose();

            legalBinderViewModel?.Unload();
            legalBinderViewModel = null;
            DataContext = null;
            GC.Collect();

            if (Owner != null)
            {
                Owner.Topmost = true;
                Owner.Topmost = false;
                Owner.Focus();
            }
        }

        private void DebugPrintBookmarks(ObservableCollection<EasyBookmark> bookmarks)
        {
            foreach (var bookmark in bookmarks)
            {
                if (bookmark.Children != null && bookmark.Children.Count > 0)
                {
                    DebugPrintBookmarks(bookmark.Children);
                }
            }
        }

        /// <summary>
        /// Only a drop as a child onto a Frontpage or TableOfContent row is refused. For that case
        /// the drag UI is hidden and the controller's private popup is closed. All other positions
        /// and targets keep the drag UI.
        /// </summary>
        private void RowDragDropController_DragOver(object sender, TreeGridRowDragOverEventArgs e)
        {
            if (e.DropPosition != DropPosition.DropAsChild)
                return;
            
            var targetBookmark = e.TargetNode?.Item as EasyBookmark;
            if (targetBookmark == null)
                return;
            if (targetBookmark.BookmarkType == EasyBookmarkType.Frontpage ||
                targetBookmark.BookmarkType == EasyBookmarkType.TableOfContent)
            {
                e.ShowDragUI = false;
                // Reaches the same non-public dragpopup field that GridRowDragDropControllerExt
                // uses.
                System.Reflection.FieldInfo finfo = treeGrid.RowDragDropController.GetType().GetField("dragpopup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                Popup pop = (Popup)finfo.GetValue(treeGrid.RowDragDropController);
                pop.IsOpen = false;
                return;
            }
            else
            {
                e.ShowDragUI = true;
            }
        }

        private void TreeGrid_PreviewDrop(object sender, System.Windows.DragEventArgs e)
        {
            // Records how many rows an internal drag carries before the grid handles the drop.
            if (e.Data.GetData("Nodes") is ObservableCollection<Syncfusion.UI.Xaml.TreeGrid.TreeNode> nodes)
            {
                if (nodes.Count > 0)
                {
                    _incomingMoves = nodes.Count;
                }
            }
        }

        /// <summary>
        /// Handles drops that reach the grid itself. Internal rows dropped below the last row are
        /// reparented here. External files are checked and passed to HandleFileDrop. The position
        /// is computed from the pointer before the indicators and the popup are closed.
        /// </summary>
        private void TreeGrid_Drop(object sender, System.Windows.DragEventArgs e)
        {
            Point pt = e.GetPosition((IInputElement)sender);
            RowColumnIndex cellRowColumnIndex = TreeGridHelper.GetTreePanel(treeGrid)
                .PointToCellRowColumnIndex(pt, isPointWithInRow: false);

            try
            {
                var controller = ((SfTreeGrid)sender).RowDragDropController as GridRowDragDropControllerExt;
                controller?.CloseIndicatorAndPopUp();
            }
            catch
            {
            }

            if (e.Data.GetData("Nodes") is ObservableCollection<TreeNode> nodes)
            {
                if (nodes.Count > 0)
                {
                    // An empty cell index means the drop landed outside every row, for example in
                    // the blank area below the last one.
                    if (cellRowColumnIndex.IsEmpty)
                    {
                        treeGrid.BeginInit();

                        EasyBookmarks tocRoot = (EasyBookmarks)treeGrid.ItemsSource;

                        foreach (var node in nodes)
                        {
                            // A heading is detached and reattached under the last child of the
                            // last top-level item, or under that item itself when it has no
                            // children. The loop then stops, so nodes after the first heading stay
                            // where they were.
                            if ((node.Item as EasyBookmark).BookmarkType == EasyBookmarkType.Heading)
                            {
                                if (node.ParentNode != null)
                                {
                                    ((EasyBookmark)node.ParentNode.Item).Children.Remove((EasyBookmark)node.Item);
                                }
                                else
                                {
                                    tocRoot?.Remove((EasyBookmark)node.Item);
                                }

                                // Level above zero means the node was nested. Only top-level nodes
                                // are appended to the end of the root list.
                                if (node.Level > 0)
                                {
                                    // Under the last child of the last top-level item, or under
                                    // that item itself when it has no children.
                                    EasyBookmark parent = tocRoot?.LastOrDefault();
                                    parent = parent?.Children?.LastOrDefault() ?? parent;
                                    if (parent != null)
                                    {
                                        parent.Children = parent.Children ?? new EasyBookmarks();
                                        parent.Children.Add((EasyBookmark)node.Item);
                                    }
                                }
                                else
                                {
                                    tocRoot?.Add((EasyBookmark)node.Item);
                                }

                                break;
                            }

                            if (node.ParentNode != null)
                            {
                                ((EasyBookmark)node.ParentNode.Item).Children.Remove((EasyBookmark)node.Item);
                            }
                            else
                            {
                                tocRoot?.Remove((EasyBookmark)node.Item);
                            }

                            // Nested items become children of the last top-level item, which gets
                            // a list of children if it has none. Top-level items move to the end.
                            if (node.Level > 0)
                            {
                                EasyBookmark parent = tocRoot?.LastOrDefault();
                                if (parent != null)
                                {
                                    parent.Children = parent.Children ?? new EasyBookmarks();
                                    parent.Children.Add((EasyBookmark)node.Item);
                                }
                            }
                            else
                            {
                                tocRoot?.Add((EasyBookmark)node.Item);
                            }
                        }

                        // Every node is expanded so the moved rows are visible under their new
                        // parents.
                        treeGrid.ExpandAllNodes();
                        treeGrid.EndInit();
                    }
                }
            }
            else
            {
                //  Dragged some items outside the grid
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
                    foreach (var droppedFile in droppedFiles)
                    {
                        if (
                            !Directory.Exists(droppedFile) &&
                                Path.GetExtension(droppedFile).ToLower() != ".pdf" &&
                                !FileToPDF.IsFileConvertable(droppedFile) &&
                                Path.GetExtension(droppedFile).ToLower() != ".zip"
                            )
                        {
                            e.Handled = true;
                            var file = Path.GetFileName(droppedFile);
                            legalBinderViewModel?.InformationNofitication(string.Format(
                                LegalBinder.UIInfoNotifFileNotSupportedOnlyPDF, file));
                            return;
                        }
                    }
                }

                // With no row under the pointer, targetNode stays null and HandleFileDrop puts the
                // files at the end. Over a row, the position is always DropBelow.
                TreeNode targetNode = null;
                TreeGridColumn dropColumn = null;
                DropPosition position = DropPosition.DropBelow;
                var dropOnFileColumn = false;

                if (!cellRowColumnIndex.IsEmpty)
                {
                    targetNode =
                        TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, cellRowColumnIndex.RowIndex);
                    dropColumn = treeGrid.Columns[
                        TreeGridIndexResolver.ResolveToGridVisibleColumnIndex(treeGrid,
                            cellRowColumnIndex.ColumnIndex)];
                    // A drop on the Filename cell of a row that should hold a file lets a single
                    // file fill that row instead of adding a new one.
                    if ((targetNode.Item as EasyBookmark).ShouldHaveAFile && 
                        dropColumn.MappingName == "Filename")
                    {
                        dropOnFileColumn = true;
                    }
                }

                HandleFileDrop(e.Data as DataObject, targetNode, position, dropOnFileColumn);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Handles the drag-drop controller's row drop event. A drop as a child onto Frontpage or
        /// TableOfContent is refused. Every other drop marks the binder modified, including ones
        /// that are then left to default grid handling.
        /// </summary>
        private void TreeGridInternal_Drop(object sender, TreeGridRowDropEventArgs e)
        {
            EasyBookmark targetBookmark;

            try
            {
                var controller = sender as GridRowDragDropControllerExt;
                controller?.CloseIndicatorAndPopUp();
            }
            catch
            {
            }

            // Can't do drops on forside and indholdsfortegnelse
            targetBookmark = e.TargetNode.Item as EasyBookmark;
            if (targetBookmark != null && e.DropPosition == DropPosition.DropAsChild)
            {
                if (targetBookmark.BookmarkType == EasyBookmarkType.Frontpage ||
                    targetBookmark.BookmarkType == EasyBookmarkType.TableOfContent)
                {
                    e.Handled = true;
                    return;
                }
            }

            ((LegalBinderWindowViewModel)DataContext).Binder.IsModified = true;

            // An internal drop as a child onto a row with children is handled here. A drop above
            // is left to TreeGrid_Drop and the grid's default. Every other internal drop is also
            // left unhandled, so the grid's own move applies.
            if (!e.IsFromOutSideSource)
            {
                if (targetBookmark != null)
                {
                    if (e.DropPosition == DropPosition.DropAsChild)
                    {
                        if (e.TargetNode.HasChildNodes)
                        {
                            treeGrid.BeginInit();

                            // insertIndex goes up for each node, so dragging [p, q] makes them the
                            // first two children of the target, in drag order.
                            var insertIndex = 0;
                            foreach (TreeNode node in e.DraggingNodes)
                            {
                                EasyBookmarks oldParentsChildren;
                                if (node.ParentNode != null)
                                {
                                    oldParentsChildren = (node.ParentNode.Item as EasyBookmark)?.Children;
                                }
                                else
                                {
                                    oldParentsChildren = (DataContext as LegalBinderWindowViewModel)?.Binder.TOC;
                                }

                                EasyBookmark bookmark = node.Item as EasyBookmark;

                                oldParentsChildren?.Remove(bookmark);
                                targetBookmark.Children.Insert(insertIndex++, bookmark);
                            }

                            treeGrid.EndInit();

                            e.Handled = true;
                            return;
                        }
                    }
                    else if (e.DropPosition == DropPosition.DropAbove)
                    {
                        // The Grid.Drop is handlying this
                        e.Handled = false;
                        return;
                    }
                }
            }
            else
            {
                // External files dropped above or below a row that should hold a file are added
                // next to it. A drop as a child onto such a row is left to the grid.
                if (targetBookmark.ShouldHaveAFile)
                {
                    if (e.DropPosition != DropPosition.DropAsChild)
                    {
                        var dataObject = e.Data as DataObject;
                        HandleFileDrop(dataObject, e.TargetNode, e.DropPosition);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Collects file paths either from a standard file-drop list or from the GongSolutions drag
        /// data, which holds one PDFfile or a sequence of them. It then picks the target list and
        /// index from the drop position. Finally it fills the target row or adds the files as new
        /// rows.
        /// </summary>
        private void HandleFileDrop(DataObject dataObject, TreeNode targetNode = null,
            DropPosition position = DropPosition.DropAfter, bool dropOnFileColumn = false)
        {
            if (dataObject != null && dataObject != lastDataObject)
            {
                StringCollection fileList = null;

                if (dataObject?.ContainsFileDropList() == true)
                {
                    fileList = dataObject.GetFileDropList();
                }
                else
                {
                    fileList = new StringCollection();
                    try
                    {
                        var pdfFiles = dataObject?.GetData("GongSolutions.Wpf.DragDrop") ?? null;

                        if (pdfFiles is PDFfile)
                        {
                            fileList.Add(((PDFfile)pdfFiles).OriginalFullPathName.Trim());
                        }
                        else if (pdfFiles != null && pdfFiles is IEnumerable)
                        {
                            foreach (PDFfile file in (IEnumerable)pdfFiles)
                            {
                                fileList.Add(file.OriginalFullPathName.Trim());
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while reading the GongSolutions data gives a null list, and
                        // the method returns without adding anything.
                        fileList = null;
                    }
                }

                if (fileList == null || fileList.Count == 0)
                    return;

                EasyBookmarks targetList = null;
                int targetIndex = -1;

                // Without a target row, the DropAfter branch decides where the files go.
                if (targetNode == null)
                    position = DropPosition.DropAfter;

                switch (position)
                {
                    // A nested target takes the files just before it among its siblings. A
                    // top-level target sends them to the end of the previous top-level item's
                    // children. Example: TOC [A,B,C], drop above C, and the files are appended to
                    // B's children. Dropping above the first top-level item places them at TOC
                    // index 0.
                    case DropPosition.DropAbove:

                        if (targetNode.ParentNode?.Item != null)
                        {
                            targetList = (targetNode.ParentNode.Item as EasyBookmark)?.Children;
                            targetIndex = targetList.IndexOf((EasyBookmark)targetNode.Item);
                        }
                        else
                        {
                            var TOC = legalBinderViewModel?.Binder.TOC;
                            if (TOC == null) break;
                            var indexAt = TOC.IndexOf((EasyBookmark) targetNode.Item);
                            if (indexAt > 0)
                            {
                                targetList = TOC[indexAt - 1].Children;
                                targetIndex = targetList.Count;
                            }
                            else
                            {
                                targetList = TOC;
                                targetIndex = 0;
                            }
                        }
                        break;

                    // A nested target takes the files right after it among its siblings. A
                    // top-level target takes them at the start of its own children.
                    case DropPosition.DropBelow:

                        if (targetNode.ParentNode != null)
                        {
                            if (targetNode.ParentNode.Item != null)
                            {
                                targetList = (targetNode.ParentNode.Item as EasyBookmark).Children;
                                targetIndex = targetList.IndexOf((EasyBookmark)targetNode.Item) + 1;
                            }
                        }
                        else
                        {
                            targetList = (targetNode.Item as EasyBookmark).Children;
                            targetIndex = 0;
                        }
                        break;

                    case DropPosition.DropAsChild:

                        // Appends the files after the target's existing children.
                        targetList = (targetNode.Item as EasyBookmark).Children;
                        targetIndex = targetList.Count;
                        break;

                    case DropPosition.None:
                    case DropPosition.DropAfter:
                    default:
                        // A single folder or ZIP becomes a heading at the end of the top level and
                        // is not nested.
                        if (fileList != null && fileList.Count == 1)
                        {
                            if (Directory.Exists(fileList[0]) || //Directory or ZIP, then add to end
                                (Path.GetExtension(fileList[0]).ToLower() == ".zip"
                                 && File.Exists(fileList[0])))
                            {
                                targetList = legalBinderViewModel.Binder.TOC;
                                targetIndex = targetList.Count;
                                break;
                            }
                        }

                        // An empty binder takes the files at the top level.
                        if (legalBinderViewModel.Binder.TOC.Count == 0)
                        {
                            targetList = legalBinderViewModel.Binder.TOC;
                            targetIndex = 0;
                            break;
                        }

                        // Walks to the deepest last branch. Example: the last top-level item A has
                        // children [x, B], and B has children [y]. The walk stops at B because y
                        // has no children, so the files are appended after y.
                        var node = legalBinderViewModel.Binder.TOC.Last();
                        while (node.Children != null && node.Children.Count > 0)
                        {
                            if (node.Children.Last().Children == null ||
                                node.Children.Last().Children.Count <= 0)
                                break;

                            node = node.Children.Last();
                        }

                        if (node.Children == null)
                            node.Children = new EasyBookmarks();

                        targetList = node.Children;
                        targetIndex = targetList.Count;

                        break;
                }


                // Check if this is a single file, a bookmark and the target to the row under the file column
                if (((fileList != null) && (fileList.Count == 1)) && dropOnFileColumn)
                {
                    var bm = targetNode.Item as EasyBookmark;
                    if (bm != null && bm.ShouldHaveAFile) // If bm is not a file no need to check further
                    {
                        PDFfile file = null;

                        file = legalBinderViewModel.AddBinderFile(fileList[0]);

                        bm.PopulateWithDataFromPdfFile(file);
                    }
                    else {
                        AddFilesOrFolders(fileList, targetList, targetIndex);
                    }
                }
                else // A normal drop
                {
                    AddFilesOrFolders(fileList, targetList, targetIndex);
                }


                // Stored only after a drop has been processed. Early returns above leave the
                // previous object in place.
                lastDataObject = dataObject;
            }
        }

        /// <summary>
        /// Wraps the array in a StringCollection and delegates to the overload below.
        /// </summary>
        internal void AddFilesOrFolders(string[] files, EasyBookmarks target, int targetIndex)
        {
            StringCollection sc = new StringCollection();
            sc.AddRange(files);
            AddFilesOrFolders(sc, target, targetIndex);
        }

        /// <summary>
        /// Works in two passes. First each folder or ZIP becomes a heading subtree, placed one
        /// after targetIndex. Then each existing PDF or convertible file becomes a bookmark
        /// starting at targetIndex. The folder headings do not shift the index that the file pass
        /// uses.
        /// </summary>
        internal void AddFilesOrFolders(StringCollection files, EasyBookmarks target, int targetIndex)
        {
            treeGrid.BeginInit();

            if (files != null && files.Count > 0)
            {
                // Handle folders or zip files as a whole
                for (var i = 0; i < files.Count; i++)
                {
                    if (Path.GetExtension(files[i]).ToLower() == ".zip" &&
                        File.Exists(files[i]))
                    {
                        // The ZIP is extracted to a folder, and the heading takes the ZIP's name
                        // without its extension.
                        var extracted = Toolbox.UnZipToPath(files[i]);
                        if (extracted != null)
                            if (Directory.Exists(extracted))
                                _recursiveAddDirectory(target, targetIndex, extracted,
                                    Path.GetFileNameWithoutExtension(files[i]));
                    }

                    if (Directory.Exists(files[i]))
                        _recursiveAddDirectory(target, targetIndex, files[i]);
                }

                // Directories fail File.Exists in this loop, so only real files can become
                // bookmarks here.
                foreach (var file in files) // Drop them files
                {
                    try
                    {
                        PDFfile pdfFile = null;

                        if (File.Exists(file))
                        {
                            if (Path.GetExtension(file).ToLower() == ".pdf" || FileToPDF.IsFileConvertable(file))
                            {
                                pdfFile = legalBinderViewModel.AddBinderFile(file);
                            }
                        }

                        if (pdfFile != null)
                        {
                            var newBookmark = new EasyBookmark();

                            // Duplicate Grabbed, but it pops anyway
                            newBookmark.PopulateByBestGuesses(pdfFile, false, legalBinderViewModel.Binder.HideAnnexColumn);

                            // The index goes up after each insert, so files keep their dropped
                            // order. Example: targetIndex 2 and files f1 and f2 place them at 2
                            // and 3. An index past the end appends.
                            if (targetIndex >= target.Count)
                                target.Add(newBookmark);
                            else
                            {
                                target.Insert(targetIndex, newBookmark);
                            }

                            targetIndex++;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            treeGrid.EndInit();
        }

        /// <summary>
        /// Builds a heading titled with headingTitle, or with the folder name when the title is
        /// null or empty. Subfolder headings come first, built recursively. Then come the folder's
        /// own *.pdf files, top level only. The finished heading is placed one after targetIndex in
        /// target.
        /// </summary>
        private void _recursiveAddDirectory(EasyBookmarks target, int targetIndex, string directoryPath,
            string headingTitle = null)
        {
            if (!Directory.Exists(directoryPath))
                return;

            EasyBookmark heading = new EasyBookmark();
            heading.BookmarkType = EasyBookmarkType.Heading;
            if (headingTitle != null && headingTitle.Length > 0)
            {
                heading.Title = headingTitle;
            }
            else
            {
                heading.Title = Path.GetFileName(directoryPath);
            }

            heading.Annex = "";
            heading.Children = new EasyBookmarks();

            // Post-increment passes -1, 0, 1 and so on to the subfolder calls, and each call
            // inserts at its argument plus one, so subheadings fill positions 0, 1, 2. After two
            // subfolders the counter is 1, and the first PDF is pre-incremented to 2 and appended.
            var internalTargetIndex = -1;
            foreach (var directory in
                Directory.GetDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly))
            {
                if (Directory.Exists(directory))
                    _recursiveAddDirectory(heading.Children, internalTargetIndex++, directory);
            }

            foreach (var file in Directory.GetFiles(directoryPath, "*.pdf", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    PDFfile pdfFile = null;

                    if (File.Exists(file))
                    {
                        if (Path.GetExtension(file).ToLower() == ".pdf" || FileToPDF.IsFileConvertable(file))
                        {
                            pdfFile = legalBinderViewModel.AddBinderFile(file);
                        }
                    }

                    if (pdfFile != null)
                    {
                        var newBookmark = new EasyBookmark();
                        newBookmark.Filename = pdfFile.OriginalFileName;

                        // Duplicate Grabbed, but it pops anyway
                        newBookmark.PopulateByBestGuesses(pdfFile, false, legalBinderViewModel.Binder.HideAnnexColumn);

                        if (++internalTargetIndex >= heading.Children.Count)
                        {
                            heading.Children.Add(newBookmark);
                            continue;
                        }

                        heading.Children.Insert(internalTargetIndex, newBookmark);
                    }
                }
                catch
                {
                }
            }

            // The heading goes after the entry at targetIndex. Example: targetIndex 0 in a list of
            // three inserts it at 1. A caller passing list.Count gets an append.
            if (++targetIndex >= target.Count)
            {
                target.Add(heading);
                return;
            }

            target.Insert(targetIndex, heading);
        }

        /// <summary>
        /// Sorts the underlying EasyBookmarks collection rather than only the view, so the new
        /// order persists. The first added sort column decides: Annex, Date, and anything else
        /// sorts by Title. Removing the sort does not restore the earlier order.
        /// </summary>
        private void TreeGrid_SortColumnsChanged(object sender, GridSortColumnsChangedEventArgs e)
        {
            if (e != null)
            {
                if (e.AddedItems.Count > 0)
                {
                    // Stays false while the sort reorders the items, so the SomethingChanged
                    // notifications it raises leave the sort descriptions alone. It becomes true
                    // afterwards.
                    _issorted = false;

                    var tg = sender as SfTreeGrid;
                    tg.BeginInit();

                    var asc = true;
                    if (e.AddedItems != null
                        && e.AddedItems.Count > 0
                        && e.AddedItems[0].SortDirection == ListSortDirection.Descending)
                    {
                        asc = false;
                    }

                    if (e.AddedItems[0].ColumnName == "Annex")
                        ((EasyBookmarks)tg.ItemsSource).SortByAnnex(asc, true);
                    else if (e.AddedItems[0].ColumnName == "Date")
                        ((EasyBookmarks)tg.ItemsSource).SortByDate(asc, true);
                    else
                        ((EasyBookmarks)tg.ItemsSource).SortByTitle(asc, true);

                    tg.ExpandAllNodes();
                    tg.EndInit();
                    _issorted = true;
                }
            }
        }

        /// <summary>
        /// On the first drag over a sorted grid, the sort descriptions are cleared. Effects: row
        /// drags are shown as Move. File drags are shown as Copy only if every path is a folder,
        /// PDF or ZIP, and as None otherwise.
        /// </summary>
        private void TreeGrid_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (_issorted)
            {
                var tg = sender as SfTreeGrid;
                tg.SortColumnDescriptions.Clear();
                _issorted = false;
            }

            if (e.Data.GetDataPresent("Nodes"))
            {
                e.Effects = DragDropEffects.Move;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop)) // assume files
            {
                var droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);

                foreach (var droppedFile in droppedFiles)
                {
                    if (!Directory.Exists(droppedFile) &&
                        Path.GetExtension(droppedFile).ToLower() != ".pdf" &&
                        Path.GetExtension(droppedFile).ToLower() != ".zip")
                    {
                        e.Effects = DragDropEffects.None;
                        return;
                    }
                }

                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void RowDragDropController_DragStart(object sender, TreeGridRowDragStartEventArgs e)
        {

            // Starting a row drag clears the sort descriptions, in the same way as the drag-over
            // handler.
            if (_issorted)
            {
                if (treeGrid.SortColumnDescriptions != null)
                    treeGrid.SortColumnDescriptions.Clear();
                _issorted = false;
            }
        }
        
        /// <summary>
        /// Only one front page is allowed. Cancelling the file dialog, or picking a file other than
        /// a PDF, still inserts a front page with no file. The front page always goes to index 0,
        /// and the tree is repopulated before it is selected.
        /// </summary>
        private void MenuItemAddFrontpage_Click(object sender, RoutedEventArgs e)
        {
            if (legalBinderViewModel.Binder.TOC.IsFrontpageSet)
            {
                MessageBox.Show("Forside er allerede indsat. Der kan kun være én.", "Allerede indsat", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            var filePath = Toolbox.ChoosePDFDialog();
            treeGrid.BeginInit();
            PDFfile pdffile = null;

            var fp = new EasyBookmark();
            fp.Annex = "";
            fp.Title = PDFPlusPlus.Resources.Resources.LegalBinderBookmarkFrontpage;
            fp.BookmarkType = EasyBookmarkType.Frontpage;

            if (filePath != null && File.Exists(filePath))
            {
                if (Path.GetExtension(filePath).ToLower() == ".pdf")
                {
                    pdffile = legalBinderViewModel.AddBinderFile(filePath);
                    if (pdffile != null)
                    {
                        fp.Filename = pdffile.OriginalFileName;
                    }

                    fp.PopulateWithDataFromPdfFile(pdffile);
                }
            }

            legalBinderViewModel.Bookmarks.Insert(0, fp);
            treeGrid.RepopulateTree();
            treeGrid.SelectedItem = fp;

            treeGrid.EndInit();
        }

        /// <summary>
        /// Only one table of contents is allowed. It goes directly after a front page in the first
        /// position, or at the very top when there is none.
        /// </summary>
        private void MenuItemAddTOC_Click(object sender, RoutedEventArgs e)
        {
            if (legalBinderViewModel.Binder.TOC.IsTableOfContentSet)
            {
                MessageBox.Show("Indholdsfortegnelsen er allerede indsat. Der kan kun være én.", "Allerede indsat", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            treeGrid.BeginInit();

            EasyBookmark toc = new EasyBookmark();
            toc.Annex = "";
            toc.Title = PDFPlusPlus.Resources.Resources.LegalBinderBookmarkTableOfContents;
            toc.BookmarkType = EasyBookmarkType.TableOfContent;

            if (legalBinderViewModel.Bookmarks.Count > 0 && legalBinderViewModel.Bookmarks[0].BookmarkType == EasyBookmarkType.Frontpage)
            {
                legalBinderViewModel.Bookmarks.Insert(1, toc); // Add after fp
            }
            else
            {
                legalBinderViewModel.Bookmarks.Insert(0, toc); // Add Top
            }

            treeGrid.RepopulateTree();
            treeGrid.SelectedItem = toc;

            treeGrid.EndInit();
        }

        /// <summary>
        /// Chosen files go to the position worked out from the current selection. With no files
        /// chosen, a placeholder row is added instead.
        /// </summary>
        private void MenuItemAddDocument_Click(object sender, RoutedEventArgs e)
        {
            var files = Toolbox.ChoosePDFsDialog();

            GetBookmarksTargetForInsertion(out EasyBookmarks target, out int targetIndex);

            InsertNewRowAndOrFileAtTarget(files, target, targetIndex);
        }

        /// <summary>
        /// Asks the other program for files using the latest IPC reference, falling back to the
        /// binder's own reference. The callback clears itself and the waiting flag before adding
        /// the files, so later unasked files go straight to AddDocumentsFromIPC.
        /// </summary>
        private void MenuItemAddDocumentBritetro_Click(object sender, RoutedEventArgs e)
        {
            var setFilesReceivedCallback = new Action<InterProcessCommunicationObject>((ipcObject)=>
            {
                legalBinderViewModel.IPCFilesReceivedCallbacks = null;
                legalBinderViewModel.AwaitingFiles = false;

                AddDocumentsFromIPC(ipcObject);
            });

            legalBinderViewModel.IPCFilesReceivedCallbacks = setFilesReceivedCallback;
            legalBinderViewModel.AwaitingFiles = true;

            BritetroCommunication.AskBritetroForFiles(IPCFileAction.Layer2Download, legalBinderViewModel.IPCLatestReference ?? legalBinderViewModel.Binder.OurReference);
        }

        /// <summary>
        /// Only existing .pdf files are added; other kinds are not converted. Values read from the
        /// PDF are overwritten by the sender's description. The new rows go one after another at
        /// the target taken from the selection, and each is selected in turn, so the last one stays
        /// selected.
        /// </summary>
        internal void AddDocumentsFromIPC(InterProcessCommunicationObject ipcObject)
        {
            if (ipcObject.Files != null)
            {
                if (ipcObject.Files.Count > 0)
                {
                    GetBookmarksTargetForInsertion(out EasyBookmarks target, out int targetIndex);

                    treeGrid.BeginInit();

                    foreach (InterProcessCommunicationFileObject file in ipcObject.Files)
                    {
                        var fileToOpen = file.FullFilePath;

                        try
                        {
                            PDFfile pdfFile = null;

                            if (File.Exists(fileToOpen))
                            {
                                if (Path.GetExtension(fileToOpen).ToLower() == ".pdf")
                                {
                                    pdfFile = legalBinderViewModel.AddBinderFile(fileToOpen);
                                }
                            }

                            if (pdfFile != null)
                            {
                                var newBookmark = new EasyBookmark();
                                newBookmark.Filename = pdfFile.OriginalFileName;

                                // First estimates from file
                                newBookmark.PopulateWithDataFromPdfFile(pdfFile);

                                // Then overrite from passed description
                                newBookmark.PopulateByBestGuesses(file.FileDescription, legalBinderViewModel.Binder.HideAnnexColumn);

                                if (targetIndex >= target.Count)
                                    target.Add(newBookmark);
                                else
                                {
                                    target.Insert(targetIndex, newBookmark);
                                }

                                targetIndex++;

                                treeGrid.SelectedItem = newBookmark;
                            }
                        }
                        catch (Exception e)
                        {
                            CommunicationService.submitErrorReport(e, null, "AddDocumentsFromIPC");
                        }
                    }
                    // The project reference is taken only from the first message that arrives. The
                    // latest reference is replaced every time.
                    if (string.IsNullOrWhiteSpace(legalBinderViewModel.IPCProjectReference))
                        legalBinderViewModel.IPCProjectReference = ipcObject.Reference;
                    legalBinderViewModel.IPCLatestReference = ipcObject.Reference;
                    treeGrid.EndInit();
                }
            }
        }

        /// <summary>
        /// With nothing selected, the last data row is selected first. A selected heading receives
        /// the items at the end of its children, and gets a child list if it has none. A selected
        /// nested row receives them right after it among its siblings. A selected top-level row, or
        /// an empty grid, sends them to the end of the top level.
        /// </summary>
        private void GetBookmarksTargetForInsertion(out EasyBookmarks target, out int targetIndex)
        {
            targetIndex = 0;

            // Force selection if needed
            if (treeGrid.SelectedItem == null)
            {
                int lastRowIndex = TreeGridSelectionHelper.GetLastDataRowIndex(treeGrid);

                // GetLastDataRowIndex returns a row index, and subtracting one turns it into the
                // item index that SelectedIndex expects.
                treeGrid.SelectedIndex = lastRowIndex - 1;
            }

            if (treeGrid.SelectedItem != null)
            {
                if ((treeGrid.SelectedItem as EasyBookmark).BookmarkType == EasyBookmarkType.Heading)
                {
                    EasyBookmark p = treeGrid.SelectedItem as EasyBookmark;
                    if (p.Children == null)
                        p.Children = new EasyBookmarks();

                    target = p.Children;
                    targetIndex = target.Count;
                }
                else
                {
                    // Adds one to the selected index to get the row index that GetNodeAtRowIndex
                    // expects.
                    TreeNode selectedNode = TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, treeGrid.SelectedIndex + 1);
                    
                    if (selectedNode.ParentNode != null && selectedNode.ParentNode.Item != null)
                    {
                        int index = ((EasyBookmark)selectedNode.ParentNode.Item).Children.IndexOf(selectedNode.Item as EasyBookmark);
                        target = (selectedNode.ParentNode.Item as EasyBookmark).Children;
                        targetIndex = index + 1;
                    }
                    else
                    {
                        target = legalBinderViewModel.Bookmarks;
                        targetIndex = target.Count;
                    }
                }
            }
            else
            {
                target = legalBinderViewModel.Bookmarks;
                targetIndex = target.Count;
            }
        }

        /// <summary>
        /// With no files, adds a placeholder document with annex "1", selects it and makes its
        /// Title cell current. With files, it delegates to AddFilesOrFolders.
        /// </summary>
        private void InsertNewRowAndOrFileAtTarget(string[] files, EasyBookmarks target, int targetIndex)
        {
            if (files == null || files.Length < 1)
            {
                PDFfile pdfFile = null;

                var b = new EasyBookmark();

                if (files != null && File.Exists(files[0]))
                {
                    if (Path.GetExtension(files[0]).ToLower() == ".pdf")
                    {
                        pdfFile = legalBinderViewModel.AddBinderFile(files[0]);

                        if (pdfFile != null)
                        {
                            b.Filename = pdfFile.OriginalFileName;
                        }


                        b.PopulateByBestGuesses(pdfFile, false, legalBinderViewModel.Binder.HideAnnexColumn);
                    }
                }
                else
                {
                    b.Annex = "1";
                    b.Title = LegalBinder.PlaceholderDocument;
                }


                treeGrid.BeginInit();
                try
                {
                    //Default to add as last
                    if (targetIndex < target.Count)
                        target.Insert(targetIndex, b);
                    else
                        target.Add(b);

                    treeGrid.SelectedItem = b;

                    // Resolves the new item's row and the Title column, so the current cell lands
                    // where the user will type.
                    var selRow =
                        TreeGridIndexResolver.ResolveToRowIndex(treeGrid, treeGrid.SelectedItem);
                    var selCol =
                        TreeGridIndexResolver.ResolveToScrollColumnIndex(treeGrid,
                            treeGrid.Columns.IndexOf(sfTreeTitleColumn));

                    treeGrid.SelectionController.MoveCurrentCell(new RowColumnIndex(selRow, selCol), false);
                }
                catch (Exception e)
                {
                    CommunicationService.submitErrorReport(e, null, "InsertNewRowAndOrFileAtTarget");
                }

                treeGrid.EndInit();
            }
            else
            {
                AddFilesOrFolders(files, target, targetIndex);
            }
        }

        /// <summary>
        /// The heading's position depends on the selection. After a selected heading, front page or
        /// table of contents, it becomes a sibling. After a selected document, it goes after that
        /// document's parent, one level up. After a top-level document, it goes after that
        /// document. With nothing selectable, it goes at the end. Example: a document inside
        /// heading H makes the new heading follow H.
        /// </summary>
        private void MenuItemAddHeading_Click(object sender, RoutedEventArgs e)
        {
            EasyBookmark heading = new EasyBookmark();
            heading.Annex = "";
            heading.Title = LegalBinder.PlaceholderHeading;
            heading.BookmarkType = EasyBookmarkType.Heading;

            EasyBookmarks list;
            var index = 0;

            if (treeGrid.SelectedItem == null)
            {
                int lastRowIndex = TreeGridSelectionHelper.GetLastDataRowIndex(treeGrid);

                treeGrid.SelectedIndex = lastRowIndex - 1;
            }

            if (treeGrid.SelectedItem != null &&
                treeGrid.SelectedItem is EasyBookmark)
            {
                EasyBookmark selEasyBookmark = treeGrid.SelectedItem as EasyBookmark;

                if (selEasyBookmark.BookmarkType == EasyBookmarkType.Heading ||
                    selEasyBookmark.BookmarkType == EasyBookmarkType.Frontpage ||
                    selEasyBookmark.BookmarkType == EasyBookmarkType.TableOfContent)
                {
                    TreeNode selectedNode =
                        TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, treeGrid.SelectedIndex + 1);

                    if (selectedNode.ParentNode != null && selectedNode.ParentNode.Item != null)
                    {
                        var i = ((EasyBookmark) selectedNode.ParentNode.Item).Children.IndexOf(
                                    selectedNode.Item as EasyBookmark);
                        list = (selectedNode.ParentNode.Item as EasyBookmark).Children;
                        index = i + 1;
                    }
                    else
                    {
                        list = legalBinderViewModel.Bookmarks;
                        var i = list.IndexOf(selectedNode.Item as EasyBookmark);
                        index = i + 1;
                    }
                }
                else
                {
                    TreeNode selectedNode =
                        TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, treeGrid.SelectedIndex + 1);

                    if (selectedNode.ParentNode?.ParentNode != null &&
                        selectedNode.ParentNode.ParentNode.Item != null)
                    {
                        var i = ((EasyBookmark) selectedNode.ParentNode.ParentNode.Item).Children.IndexOf(
                                    selectedNode.ParentNode.Item as EasyBookmark);
                        list = (selectedNode.ParentNode.ParentNode.Item as EasyBookmark).Children;
                        index = i + 1;
                    }
                    else
                    {
                        list = legalBinderViewModel.Bookmarks;
                        if (selectedNode.ParentNode != null)
                        {
                            var i = list.IndexOf(selectedNode.ParentNode.Item as EasyBookmark);
                            index = i + 1;
                        }
                        else
                        {
                            var i = list.IndexOf(selectedNode.Item as EasyBookmark);
                            index = i + 1;
                        }
                    }
                }
            }
            else
            {
                list = legalBinderViewModel.Bookmarks;
                index = list.Count;
            }

            treeGrid.BeginInit();

            try
            {
                // Min clamps the index, so a position past the end appends.
                list.Insert(System.Math.Min(list.Count, index), heading);
                treeGrid.SelectedItem = heading;

                var selRow = TreeGridIndexResolver.ResolveToRowIndex(treeGrid, treeGrid.SelectedItem);
                var selCol = TreeGridIndexResolver.ResolveToScrollColumnIndex(treeGrid, treeGrid.Columns.IndexOf(sfTreeTitleColumn));

                treeGrid.SelectionController.MoveCurrentCell(new RowColumnIndex(selRow, selCol), false);
            }
            catch (Exception f)
            {
                CommunicationService.submitErrorReport(f, null, "MenuItemAddHeading_Click");
            }

            treeGrid.EndInit();
        }



        /// <summary>
        /// Collects the PDFfile entries and asks for confirmation, naming the first item. Only a
        /// Yes answer removes the files from BinderFiles.
        /// </summary>
        private void FileListRemoveFiles(IList filesToRemove)
        {
            List<PDFfile> pdfFilesToRemove = new List<PDFfile>();

            foreach (object o in filesToRemove)
            {
                if (o is PDFfile)
                {
                    pdfFilesToRemove.Add((PDFfile)o);
                }
            }

            var r = MessageBox.Show(
                string.Format(LegalBinder.DialogAreYouSureToDelete, ((PDFfile)filesToRemove[0]).ToString()),
                LegalBinder.DialogDelelteConfirmation, MessageBoxButton.YesNo);

            if (r == MessageBoxResult.Yes)
            {
                foreach (PDFfile pdffile in pdfFilesToRemove)
                {
                    legalBinderViewModel.BinderFiles.Remove(pdffile);
                }
            }
        }

        private void treeGrid_CurrentCellValueChanged(object sender, TreeGridCurrentCellValueChangedEventArgs e)
        {
            // Any committed cell value marks the binder modified and ends template display.
            legalBinderViewModel.Binder.IsModified = true;
            legalBinderViewModel._showingTemplate = false;
        }

        /// <summary>
        /// The first click on a cell other than the previous one gives that cell keyboard focus,
        /// and gives it to a clicked TextBlock as well. The cell is remembered, so clicking it
        /// again does not refocus it.
        /// </summary>
        private void TreeGridCell_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TreeGridCell currentCell = sender as TreeGridCell;

            if (prevcell == null || prevcell != currentCell)
            {
                currentCell.Focusable = true;

                bool isFocused = currentCell.Focus();
                if (e.OriginalSource is TextBlock)
                {
                    (e.OriginalSource as TextBlock).Focusable = true;
                    (e.OriginalSource as TextBlock).Focus();
                }
            }

            prevcell = currentCell;
        }

        private void TreeGridCell_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void TreeGridCell_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Scrolls the current item into view and totals PageCount and FileSize over the selected
        /// bookmarks. Example: two selected rows of 10 and 5 pages give 15. Selected items that are
        /// not bookmarks add nothing.
        /// </summary>
        private void treeGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            if (sender is SfTreeGrid)
            {
                SfTreeGrid treegrid = sender as SfTreeGrid;
                if (treegrid != null)
                {
                    var rowIndex = TreeGridIndexResolver.ResolveToRowIndex(treegrid, treegrid.SelectedItem);
                    var colIndex = TreeGridIndexResolver.ResolveToStartColumnIndex(treegrid);
                    treegrid.ScrollInView(new RowColumnIndex(rowIndex, colIndex));

                    int selectedPageCount = 0;
                    long selectedFileSize = 0;
                    foreach (var treeNode in treegrid.SelectedItems)
                    {
                        if (treeNode != null && treeNode is EasyBookmark)
                        {
                            selectedPageCount += (treeNode as EasyBookmark).PageCount;
                            selectedFileSize += (treeNode as EasyBookmark).FileSize;
                        }
                    }

                    legalBinderViewModel.SelectedPagecount = selectedPageCount;
                    legalBinderViewModel.SelectedFilesize = (long) selectedFileSize;
                }
            }
        }

        public int SelectedPagecount
        {
            get { return _selectedpagecount; }
            set { _selectedpagecount = value; }
        }

        /// <summary>
        /// Moves the SomethingChanged subscription from the old source to the new one, so only the
        /// current collection can clear the sort.
        /// </summary>
        private void treeGrid_ItemsSourceChanged(object sender, TreeGridItemsSourceChangedEventArgs e)
        {
            if (e.OldItemsSource is EasyBookmarks oldSource)
                oldSource.SomethingChanged -= TOCBookmarkDialog_SomethingChanged;
            if (e.NewItemsSource is EasyBookmarks newSource)
                newSource.SomethingChanged += TOCBookmarkDialog_SomethingChanged;
        }

        /// <summary>
        /// Any change to the bookmarks clears a sort that is shown, because the order shown may no
        /// longer match it.
        /// </summary>
        private void TOCBookmarkDialog_SomethingChanged(object sender = null, NotifyCollectionChangedEventArgs args = null)
        {
            if (_issorted)
            {
                if (treeGrid.SortColumnDescriptions != null)
                    treeGrid.SortColumnDescriptions.Clear();
                _issorted = false;
            }
        }

        private void DateTimeEdit_Focused(object sender, RoutedEventArgs e)
        {
        }

        private void DateTimeEdit_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DateTimeEdit dte)
            {
                // The drop-down is opened from a one-shot timer 50 ms after the double-click, not
                // inside the click handler. The timer stops on its first tick.
                DispatcherTimer dt = new DispatcherTimer(DispatcherPriority.Send)
                {
                    Interval = TimeSpan.FromMilliseconds(50)
                };
                dt.Tick += (s, ee) =>
                {
                    dt.Stop();
                    dte.IsDropDownOpen = true;
                };
                dt.Start();
            }
        }

        private void UIElement_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is TextBox)
            {
                // Wheel up increments the number in the text box and wheel down decrements it
                // through Toolbox. A zero delta leaves the text unchanged.
                if (e.Delta > 0)
                {
                    (sender as TextBox).Text = Toolbox.IncrementNumber((sender as TextBox).Text);
                }
                else if (e.Delta < 0)
                {
                    (sender as TextBox).Text = Toolbox.DecrementNumber((sender as TextBox).Text);
                }
            }
        }

        private void TreeGrid_OnResizingColumns(object sender, ResizingColumnsEventArgs e)
        {
            // The resized column keeps the width the user dragged to. Column 3 then fills the
            // remaining space up to the grid's width, and the sizer is refreshed to apply it.
            treeGrid.Columns[e.ColumnIndex].ColumnSizer = TreeColumnSizer.None;
            treeGrid.Columns[e.ColumnIndex].Width = e.Width;

            treeGrid.Columns[3].MaximumWidth = treeGrid.Width;
            treeGrid.Columns[3].ColumnSizer = TreeColumnSizer.FillColumn;
            treeGrid.Columns[3].Width = Double.NaN;
            treeGrid.TreeGridColumnSizer.Refresh();
        }

        private void DateTimeEdit_OnKeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Escape restores the bookmark's Date through RestoreValue. Other keys are
                // ignored.
                case Key.Escape:
                    if ((sender as FrameworkElement)?.DataContext is EasyBookmark bookmark)
                    {
                        bookmark.RestoreValue(nameof(EasyBookmark.Date));
                    }
                    break;
            }
        }
    }
}

#pragma warning restore 1591
