// Plain stand-in for Syncfusion's tree grid (Syncfusion.UI.Xaml.TreeGrid and the grid, scroll-axis
// and shared controls it uses), a vendor control that no package registry serves: it draws
// nothing, keeps the state the binder window reads (its nodes, built from the items and their
// child lists, the selection, the columns) and raises the node, current-row, selection and
// items-source changes; it raises no sorting, cell-editing, column-resizing or row drag-and-drop events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeGrid")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]

namespace Syncfusion.UI.Xaml.ScrollAxis
{
    public struct RowColumnIndex
    {
        public RowColumnIndex(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; }
        public int ColumnIndex { get; }
        public bool IsEmpty => RowIndex < 0 || ColumnIndex < 0;
        public static RowColumnIndex Empty => new RowColumnIndex(-1, -1);
    }
}

namespace Syncfusion.UI.Xaml.Grid
{
    public enum AutoScrollOrientation
    {
        None,
        Vertical
    }

    public class AutoScroller
    {
        public AutoScrollOrientation AutoScrolling { get; set; }
        internal Point MouseMovePosition { get; set; }
    }

    public class SortColumnDescription
    {
        public string ColumnName { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class GridSortColumnsChangedEventArgs : EventArgs
    {
        public IList<SortColumnDescription> AddedItems { get; } = new List<SortColumnDescription>();
    }

    public class GridSelectionChangedEventArgs : EventArgs
    {
    }

    public class CurrentCellEndEditEventArgs : EventArgs
    {
        public RowColumnIndex RowColumnIndex { get; set; }
    }

    public class ResizingColumnsEventArgs : EventArgs
    {
        public int ColumnIndex { get; set; }
        public double Width { get; set; }
    }
}

namespace Syncfusion.Windows.Shared
{
    public class DateTimeEdit : Control
    {
        public static readonly DependencyProperty DateTimeProperty = DependencyProperty.Register(
            "DateTime", typeof(DateTime?), typeof(DateTimeEdit), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public DateTime? DateTime
        {
            get => (DateTime?)GetValue(DateTimeProperty);
            set => SetValue(DateTimeProperty, value);
        }

        public bool IsDropDownOpen { get; set; }
    }
}

namespace Syncfusion.UI.Xaml.TreeGrid
{
    public enum DropPosition
    {
        None,
        Default,
        DropAbove,
        DropBelow,
        DropAsChild,
        DropAfter
    }

    public enum TreeColumnSizer
    {
        None,
        FillColumn
    }

    public class TreeGridColumn : DependencyObject
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
        public TreeColumnSizer ColumnSizer { get; set; }
        public double Width { get; set; } = double.NaN;
        public double MaximumWidth { get; set; } = double.NaN;
    }

    public class TreeGridTextColumn : TreeGridColumn
    {
    }

    public class TreeGridTemplateColumn : TreeGridColumn
    {
        public DataTemplate CellTemplate { get; set; }
    }

    public class TreeGridColumns : ObservableCollection<TreeGridColumn>
    {
    }

    public class TreeNode
    {
        public object Item { get; internal set; }
        public TreeNode ParentNode { get; internal set; }
        public int Level { get; internal set; }
        public bool HasChildNodes { get; internal set; }
    }

    /// <summary>
    /// The grid's nodes, all expanded, in display order.
    /// </summary>
    public class TreeGridView : IDisposable
    {
        public event NotifyCollectionChangedEventHandler NodeCollectionChanged;
        public event EventHandler CurrentChanged;

        public List<TreeNode> Nodes { get; } = new List<TreeNode>();

        internal void RaiseNodeCollectionChanged(NotifyCollectionChangedEventArgs e) => NodeCollectionChanged?.Invoke(this, e);

        internal void RaiseCurrentChanged() => CurrentChanged?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            Nodes.Clear();
        }
    }

    public class TreeGridCell : ContentControl
    {
    }

    public class TreeGridCurrentCellBeginEditEventArgs : EventArgs
    {
        public RowColumnIndex RowColumnIndex { get; set; }
        public bool Cancel { get; set; }
    }

    public class TreeGridCurrentCellValueChangedEventArgs : EventArgs
    {
    }

    public class TreeGridItemsSourceChangedEventArgs : EventArgs
    {
        public object OldItemsSource { get; set; }
        public object NewItemsSource { get; set; }
    }

    public class TreeGridRowDragOverEventArgs : EventArgs
    {
        public DropPosition DropPosition { get; set; }
        public TreeNode TargetNode { get; set; }
        public bool ShowDragUI { get; set; } = true;
        public bool Handled { get; set; }
    }

    public class TreeGridRowDropEventArgs : EventArgs
    {
        public TreeNode TargetNode { get; set; }
        public DropPosition DropPosition { get; set; }
        public bool IsFromOutSideSource { get; set; }
        public ObservableCollection<TreeNode> DraggingNodes { get; set; }
        public IDataObject Data { get; set; }
        public bool Handled { get; set; }
    }

    public class TreeGridRowDragStartEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class TreeGridRowSelectionController
    {
        protected SfTreeGrid TreeGrid { get; }

        public TreeGridRowSelectionController(SfTreeGrid treeGrid)
        {
            TreeGrid = treeGrid;
        }

        protected virtual void ProcessKeyDown(KeyEventArgs args)
        {
        }

        internal void KeyDown(KeyEventArgs args) => ProcessKeyDown(args);

        /// <summary>
        /// Makes the row of the cell the selected one.
        /// </summary>
        public void MoveCurrentCell(RowColumnIndex rowColumnIndex, bool needToClearSelection = true)
        {
            // Only the row is used here: the column and needToClearSelection are ignored, and the
            // selection becomes that one item. A row index with no node changes nothing.
            // Syncfusion's controller also moves the current cell to the given column.
            TreeNode node = Helpers.TreeGridIndexResolver.GetNodeAtRowIndex(TreeGrid, rowColumnIndex.RowIndex);
            if (node != null)
            {
                TreeGrid.SelectedItem = node.Item;
            }
        }
    }

    public class TreeGridRowDragDropController
    {
        protected TreeNode autoExpandNode;
        protected Popup dragpopup = new Popup();

        public SfTreeGrid TreeGrid { get; internal set; }
        public bool CanAutoExpand { get; set; }

        public event EventHandler<TreeGridRowDragOverEventArgs> DragOver;
        public event EventHandler<TreeGridRowDropEventArgs> Drop;
        public event EventHandler<TreeGridRowDragStartEventArgs> DragStart;

        protected virtual void ProcessOnDragOver(DragEventArgs args, RowColumnIndex rowColumnIndex)
        {
        }

        protected DropPosition GetDropPosition(DragEventArgs args, RowColumnIndex rowColumnIndex)
        {
            // This stub gives DropBelow over any row. Syncfusion picks above, below or as child
            // from where the pointer is within the row.
            return rowColumnIndex.IsEmpty ? DropPosition.None : DropPosition.DropBelow;
        }

        protected void CloseDragIndicators()
        {
        }

        protected void CloseDraggablePopUp()
        {
            dragpopup.IsOpen = false;
        }

        protected void ShowDragIndicators(DropPosition dropPosition, RowColumnIndex rowColumnIndex, DragEventArgs args)
        {
        }

        internal TreeGridRowDragOverEventArgs RaiseTreeGridDragOver(DragEventArgs args, RowColumnIndex rowColumnIndex, DropPosition dropPosition)
        {
            var e = new TreeGridRowDragOverEventArgs { DropPosition = dropPosition, TargetNode = Helpers.TreeGridIndexResolver.GetNodeAtRowIndex(TreeGrid, rowColumnIndex.RowIndex) };
            DragOver?.Invoke(TreeGrid, e);
            return e;
        }

        internal void ShowDragDropPopup(DropPosition dropPosition, ObservableCollection<TreeNode> nodes, DragEventArgs args)
        {
        }
    }

    public class TreeGridColumnSizer
    {
        /// <summary>
        /// This does nothing in this stub. Syncfusion recomputes the column widths from their
        /// sizers.
        /// </summary>
        public void Refresh()
        {
        }
    }

    /// <summary>
    /// The grid's (empty) body, where drag positions are measured.
    /// </summary>
    public class TreePanel : FrameworkElement
    {
        private readonly SfTreeGrid grid;

        internal TreePanel(SfTreeGrid grid)
        {
            this.grid = grid;
        }

        /// <summary>
        /// The count of nodes is reported as the last visible line, as if every row were on screen.
        /// Syncfusion reports the last row actually visible at the current scroll position.
        /// </summary>
        public ScrollRows ScrollRows => new ScrollRows { LastBodyVisibleLineIndex = grid.View.Nodes.Count };

        /// <summary>
        /// No rows are laid out, so no point is over a cell.
        /// </summary>
        public RowColumnIndex PointToCellRowColumnIndex(Point point, bool isPointWithInRow = false) => RowColumnIndex.Empty;
    }

    public class ScrollRows
    {
        public int LastBodyVisibleLineIndex { get; set; }
    }

    public class SfTreeGrid : Control, IDisposable
    {
        private object itemsSource;
        private object selectedItem;
        private int initCount;

        internal TreePanel Panel { get; }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => Panel;

        public SfTreeGrid()
        {
            Panel = new TreePanel(this);
            AddVisualChild(Panel);
            RowDragDropController = new TreeGridRowDragDropController();
            SelectionController = new TreeGridRowSelectionController(this);
            PreviewKeyDown += (s, e) => SelectionController?.KeyDown(e);
        }

        public event EventHandler<GridSortColumnsChangedEventArgs> SortColumnsChanged;
        public event EventHandler<TreeGridCurrentCellBeginEditEventArgs> CurrentCellBeginEdit;
        public event EventHandler<CurrentCellEndEditEventArgs> CurrentCellEndEdit;
        public event EventHandler<GridSelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<TreeGridItemsSourceChangedEventArgs> ItemsSourceChanged;
        public event EventHandler<ResizingColumnsEventArgs> ResizingColumns;

        public TreeGridColumns Columns { get; } = new TreeGridColumns();
        public TreeGridView View { get; } = new TreeGridView();
        public string ChildPropertyName { get; set; }
        public bool AutoGenerateColumns { get; set; }
        public bool AllowEditing { get; set; }
        public bool AllowSorting { get; set; }
        public bool AllowResizingColumns { get; set; }
        public bool AllowDraggingRows { get; set; }
        public SelectionMode SelectionMode { get; set; }
        public ObservableCollection<SortColumnDescription> SortColumnDescriptions { get; } = new ObservableCollection<SortColumnDescription>();
        public AutoScroller AutoScroller { get; } = new AutoScroller();
        public TreeGridColumnSizer TreeGridColumnSizer { get; } = new TreeGridColumnSizer();
        public TreeGridRowSelectionController SelectionController { get; set; }
        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        private TreeGridRowDragDropController rowDragDropController;

        public TreeGridRowDragDropController RowDragDropController
        {
            get => rowDragDropController;
            set
            {
                rowDragDropController = value;
                if (value != null)
                {
                    value.TreeGrid = this;
                }
            }
        }

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(object), typeof(SfTreeGrid), new PropertyMetadata(null, (d, e) => ((SfTreeGrid)d).SetItemsSource(e.OldValue, e.NewValue)));

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private void SetItemsSource(object oldValue, object newValue)
        {
            itemsSource = newValue;
            RepopulateTree();
            ItemsSourceChanged?.Invoke(this, new TreeGridItemsSourceChangedEventArgs { OldItemsSource = oldValue, NewItemsSource = newValue });
        }

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                selectedItem = value;
                SelectedItems.Clear();
                if (value != null)
                {
                    SelectedItems.Add(value);
                }
                View.RaiseCurrentChanged();
                SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs());
            }
        }

        /// <summary>
        /// The index of the selected node among the nodes, or -1.
        /// </summary>
        public int SelectedIndex
        {
            get => View.Nodes.FindIndex(n => ReferenceEquals(n.Item, selectedItem));
            set => SelectedItem = value >= 0 && value < View.Nodes.Count ? View.Nodes[value].Item : null;
        }

        public void BeginInit()
        {
            initCount++;
        }

        public void EndInit()
        {
            if (--initCount <= 0)
            {
                initCount = 0;
                RepopulateTree();
            }
        }

        /// <summary>
        /// Nodes here are never collapsed, so this only rebuilds them. Like every rebuild through
        /// RepopulateTree, it raises no NodeCollectionChanged.
        /// </summary>
        public void ExpandAllNodes() => RepopulateTree();

        /// <summary>
        /// Builds the nodes anew from the items and their child lists, and follows changes of those lists.
        /// </summary>
        public void RepopulateTree()
        {
            foreach (INotifyCollectionChanged list in Lists(itemsSource as IEnumerable))
            {
                list.CollectionChanged -= ListChanged;
            }
            View.Nodes.Clear();
            Add(itemsSource as IEnumerable, null, 0);
            foreach (INotifyCollectionChanged list in Lists(itemsSource as IEnumerable))
            {
                list.CollectionChanged += ListChanged;
            }
        }

        private IEnumerable<INotifyCollectionChanged> Lists(IEnumerable items)
        {
            if (items is INotifyCollectionChanged observed)
            {
                yield return observed;
            }
            foreach (object item in items ?? Enumerable.Empty<object>())
            {
                foreach (INotifyCollectionChanged list in Lists(Children(item)))
                {
                    yield return list;
                }
            }
        }

        private IEnumerable Children(object item)
        {
            return ChildPropertyName == null ? null : item?.GetType().GetProperty(ChildPropertyName)?.GetValue(item) as IEnumerable;
        }

        private void Add(IEnumerable items, TreeNode parent, int level)
        {
            foreach (object item in items ?? Enumerable.Empty<object>())
            {
                IEnumerable children = Children(item);
                var node = new TreeNode { Item = item, ParentNode = parent, Level = level, HasChildNodes = children?.Cast<object>().Any() == true };
                View.Nodes.Add(node);
                Add(children, node, level + 1);
            }
        }

        /// <summary>
        /// Rebuilds the nodes and tells of the change in nodes: the node added, removed or moved,
        /// with its place among the nodes.
        /// </summary>
        private void ListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            List<TreeNode> before = View.Nodes.ToList();
            RepopulateTree();
            TreeNode NodeOf(List<TreeNode> nodes, IList items) => nodes.FirstOrDefault(n => items != null && items.Count > 0 && ReferenceEquals(n.Item, items[0]));
            TreeNode added = NodeOf(View.Nodes, e.NewItems), removed = NodeOf(before, e.OldItems);
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when added != null:
                    View.RaiseNodeCollectionChanged(new NotifyCollectionChangedEventArgs(e.Action, added, View.Nodes.IndexOf(added)));
                    break;
                case NotifyCollectionChangedAction.Remove when removed != null:
                    View.RaiseNodeCollectionChanged(new NotifyCollectionChangedEventArgs(e.Action, removed, before.IndexOf(removed)));
                    break;
                case NotifyCollectionChangedAction.Move when added != null:
                    View.RaiseNodeCollectionChanged(new NotifyCollectionChangedEventArgs(e.Action, added, View.Nodes.IndexOf(added), before.IndexOf(removed)));
                    break;
                default:
                    View.RaiseNodeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
            }
        }

        /// <summary>
        /// This does nothing in this stub. Syncfusion scrolls the given row and column into view.
        /// </summary>
        public void ScrollInView(RowColumnIndex rowColumnIndex)
        {
        }

        public void Dispose()
        {
            foreach (INotifyCollectionChanged list in Lists(itemsSource as IEnumerable))
            {
                list.CollectionChanged -= ListChanged;
            }
            View.Dispose();
        }
    }
}

namespace Syncfusion.UI.Xaml.TreeGrid.Helpers
{
    public static class TreeGridIndexResolver
    {
        /// <summary>
        /// Row 0 is the header, so node i is on row i + 1.
        /// </summary>
        public static TreeNode GetNodeAtRowIndex(SfTreeGrid grid, int rowIndex)
        {
            return rowIndex >= 1 && rowIndex <= grid.View.Nodes.Count ? grid.View.Nodes[rowIndex - 1] : null;
        }

        public static int ResolveToRowIndex(SfTreeGrid grid, object item) => grid.View.Nodes.FindIndex(n => ReferenceEquals(n.Item, item)) + 1;

        public static int ResolveToGridVisibleColumnIndex(SfTreeGrid grid, int columnIndex) => Math.Max(0, Math.Min(columnIndex, grid.Columns.Count - 1));

        public static int ResolveToScrollColumnIndex(SfTreeGrid grid, int columnIndex) => columnIndex;

        public static int ResolveToStartColumnIndex(SfTreeGrid grid) => 0;
    }

    public static class TreeGridHelper
    {
        public static TreePanel GetTreePanel(SfTreeGrid grid) => grid.Panel;
    }

    public static class TreeGridSelectionHelper
    {
        public static int GetFirstDataRowIndex(SfTreeGrid grid) => grid.View.Nodes.Count > 0 ? 1 : -1;

        public static int GetLastDataRowIndex(SfTreeGrid grid) => grid.View.Nodes.Count > 0 ? grid.View.Nodes.Count : -1;
    }
}
