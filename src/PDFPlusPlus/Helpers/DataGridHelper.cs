/*
 * Finds the generated row and cell containers of a DataGrid by index. A virtualizing grid may not
 * have created these yet. GetCell asks GetRow for the row, uses GetVisualChild to find the row's
 * cells presenter, then asks the presenter's generator for the cell. When a container is missing,
 * the grid scrolls to the item and runs layout so the container is created. As a result, these
 * calls move the grid's scroll position and must run on its UI thread.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace PDFPlusPlus.Helpers
{
    public static class DataGridHelper
    {

        /// <summary>
        /// Returns null when no row container exists even after scrolling. The column index is used
        /// both in dataGrid.Columns and among the presenter's generated cells.
        /// </summary>
        public static DataGridCell GetCell(DataGrid dataGrid, int row, int column)
        {
            DataGridRow rowContainer = GetRow(dataGrid, row);
            if (rowContainer != null)
            {
                // The presenter is found by searching the row's visual tree, so a row whose
                // template has not been applied yet has none.
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(rowContainer);
                if (presenter == null)
                {
                    dataGrid.ScrollIntoView(rowContainer.Item, dataGrid.Columns[column]);
                    // As in GetRow, the layout pass applies the row's template before the search.
                    dataGrid.UpdateLayout();
                    presenter = GetVisualChild<DataGridCellsPresenter>(rowContainer);
                }
                // try to get the cell but it may possibly be virtualized
                DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                if (cell == null)
                {
                    // now try to bring into view and retreive the cell
                    dataGrid.ScrollIntoView(rowContainer.Item, dataGrid.Columns[column]);
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                }
                return cell;
            }
            return null;
        }

        /// <summary>
        /// ContainerFromIndex yields null for items that virtualization has not realized, and the
        /// result may still be null after the retry. On that retry path, an index outside Items
        /// makes dataGrid.Items[index] throw.
        /// </summary>
        public static DataGridRow GetRow(DataGrid dataGrid, int index)
        {
            DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                // may be virtualized, bring into view and try again
                object o = dataGrid.Items[index];
                dataGrid.ScrollIntoView(o);
                dataGrid.UpdateLayout();
                row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return row;
        }

        /// <summary>
        /// Depth-first search in child order: each child is tested before its own subtree, and the
        /// whole subtree of one child is searched before the next child. The first match in that
        /// order wins, and the result is null when nothing matches.
        /// </summary>
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            T child = default(T);
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T ?? GetVisualChild<T>(v);
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }
    }
}
