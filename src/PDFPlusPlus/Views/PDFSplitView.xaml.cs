/*
 * A WPF control for splitting a PDF into several output files, each described by a page list typed
 * into a data grid. A file path arrives either from another process through OpenFile or by drag
 * and drop, and is stored in a PDFSplitViewModel that the constructor sets as DataContext and that
 * every handler reads back. Grid handlers fill in page lists for new rows, remove rows, and swap
 * row templates so the add-row placeholder is drawn differently until clicked.
 * PagelistValidationRule checks each committed row against the loaded PDF.
 */
using EasyPDF;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Resources;
using PDFPlusPlus.ViewModels;
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace PDFPlusPlus.Views
{
    /// <summary>
    /// Interaction logic for PDFSplitView.xaml
    /// </summary>
    public partial class PDFSplitView : UserControl
    {
        // to facilitalte access from rule
        public static PDFSplitView SplitView;

        public PDFSplitView()
        {
            InitializeComponent();
            // Holds the most recently constructed instance, so each new view replaces the previous
            // one here.
            SplitView = this;
            DataContext = new PDFSplitViewModel();
        }

        public void OpenFile(string filename, string fullfilepath, string senderProcessName = null, string ipcRef = null)
        {
            var vm = DataContext as PDFSplitViewModel;

            // The extension check ignores case. A null path, a non-PDF file or a missing file
            // leaves the view model unchanged, with no message.
            if (fullfilepath != null && Path.GetExtension(fullfilepath).ToLower() == ".pdf" && File.Exists(fullfilepath))
            {
                vm.OriginalFullPathName = fullfilepath;
                vm.OriginalFileName = filename;
                vm.SenderProcessName = senderProcessName;
                vm.sendersReference = ipcRef;

                // am I started from Britetro?   if yes set destination dropdown to 'Britetro'         
                if (senderProcessName != null)
                {
                    // Any non-null sender process name switches the destination, whatever its
                    // value.
                    vm.DestinationEnum = "britetro";
                }
            }
        }
        #region DragnDrop

        private void gridStamp_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is considered. A non-PDF or missing file is ignored.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Note that you can have more than one file.
                string[] FileList = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

                // Assuming you have one file that you care about, pass it off to whatever
                // handling code you have defined.

                // set File parameters
                if (FileList[0] != null && File.Exists(FileList[0]))
                {
                    var vm = this.DataContext as PDFSplitViewModel;

                    if (Path.GetExtension(FileList[0]).ToLower() == ".pdf")
                    {
                        vm.OriginalFullPathName = FileList[0];
                        // A dropped file did not come from another process, so any earlier sender
                        // reference is dropped.
                        vm.sendersReference = null;
                    }
                }
            }
        }
        #endregion

        private void lblFileName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // open file on double click
            var vm = this.DataContext as PDFSplitViewModel;

            // The file opens only when the path is longer than four characters, so an empty path
            // is skipped.
            if (vm.OriginalFullPathName.Length > 4)
                Toolbox.OpenFile(vm.OriginalFullPathName);
        }

        private void MenuItemRemoveMarked_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as PDFSplitViewModel;

            // Each pass removes the first selected row, which moves the selection. The loop stops
            // once nothing is selected or the selected index reaches past the list, as with the
            // placeholder row.
            while (dgSplitFiles.SelectedItems.Count > 0 && dgSplitFiles.SelectedIndex < vm.SplitList.Count)
            {
                if (dgSplitFiles.SelectedIndex < vm.SplitList.Count)
                    vm.SplitList.RemoveAt(dgSplitFiles.SelectedIndex);
            }
        }

        private void MenuItemRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as PDFSplitViewModel;
            vm.SplitList.Clear();
        }

        private void dgSplitFiles_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            var vm = this.DataContext as PDFSplitViewModel;

            // By this point the new item is already in SplitList, so Count - 2 is the last
            // existing row and Count > 1 means such a row exists.
            if (vm.SplitList.Count > 1)
            {
                const string pattern = @"\d+$";
                var lastPagelist = vm.SplitList[vm.SplitList.Count - 2].Pagelist;

                var r = new Regex(pattern, RegexOptions.IgnoreCase);
                // Takes the trailing number of the previous page list. With "1-3,6,10-15" and 20
                // pages, 15 gives "16-20". If the previous list ends at 20, 21 exceeds the page
                // count and wraps to give "1-20". If there is no trailing number, the page list is
                // left unset. If the number overflows int, s stays 0 and gives "0-20".
                var m = r.Match(lastPagelist);
                if (m.Success)
                {
                    if (int.TryParse(m.Value, out var s))
                    {
                        s += 1;
                        if (s > vm.PdfFile.PageCount)
                            s = 1;
                    }

                    (e.NewItem as SplitData).Pagelist = s.ToString() + "-" + vm.PdfFile.PageCount.ToString();
                }
            }
            else
            {
                (e.NewItem as SplitData).Pagelist = "1-3,6,10-15";
            }
        }

        private void txtNamingConvension_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.ShowNewFolderButton = true;
                // The dialog starts at the box's current folder only if that folder exists. The
                // text changes only when the user confirms with OK.
                if (Directory.Exists((sender as TextBox).Text))
                {
                    fbd.SelectedPath = (sender as TextBox).Text;
                }
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    (sender as TextBox).Text = fbd.SelectedPath;
                }
            }
        }

        private void txtBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is TextBox)
            {
                // Scrolling up increments and scrolling down decrements the number in the box. A
                // zero delta changes nothing.
                if (e.Delta > 0)
                    (sender as TextBox).Text = Toolbox.IncrementNumber((sender as TextBox).Text, 0, -1);

                if (e.Delta < 0)
                    (sender as TextBox).Text = Toolbox.DecrementNumber((sender as TextBox).Text, 0, -1);
            }
        }

        /// <summary>
        /// Accept only numeric input by blocking all other values
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            // Setting Handled stops typed text that contains any non-digit from reaching the box.
            e.Handled = regex.IsMatch(e.Text);
        }

        #region DagGridRow manipulation- create a new row when dbl clicking on pseudorow
        /// <summary>
        /// Both templates are cached on the first row load and reused to swap the placeholder row's
        /// look.
        /// </summary>
        private ControlTemplate _defaultRowControlTemplate;
        private ControlTemplate _newRowControlTemplate;

        private void dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (_defaultRowControlTemplate == null)
                _defaultRowControlTemplate = e.Row.Template;
            if (_newRowControlTemplate == null)
                _newRowControlTemplate = dgSplitFiles.FindResource("NewRow_ControlTemplate") as ControlTemplate;

            // Only the placeholder row for adding a new item gets the special template.
            if (e.Row.Item == CollectionView.NewItemPlaceholder)
            {
                e.Row.Template = _newRowControlTemplate;
                e.Row.UpdateLayout();
            }
        }

        private void dataGrid_UnloadingRow(object sender, DataGridRowEventArgs e)
        {
            // Row containers can be reused for other items, so the default template is restored
            // when the placeholder row unloads.
            if (e.Row.Item == CollectionView.NewItemPlaceholder && e.Row.Template != _defaultRowControlTemplate)
            {
                e.Row.Template = _defaultRowControlTemplate;
                e.Row.UpdateLayout();
            }
        }

        private void Row_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var row = sender as DataGridRow;

            // Clicking the placeholder row switches it back to the normal template, makes its item
            // current, focuses the first cell and starts editing. This turns the click into a new
            // row.
            if (row.Item == CollectionView.NewItemPlaceholder && row.Template == _newRowControlTemplate)
            {
                row.Template = _defaultRowControlTemplate;
                row.UpdateLayout();
                dgSplitFiles.CurrentItem = row.Item;
                var cell = Helpers.DataGridHelper.GetCell(dgSplitFiles, dgSplitFiles.Items.IndexOf(row.Item), 0);
                cell.Focus();
                dgSplitFiles.BeginEdit();
            }
        }

        private void dataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            var b = System.Windows.Data.CollectionViewSource.GetDefaultView((sender as DataGrid).ItemsSource)
                    as IEditableCollectionView;
            // When a new row is being committed, the next placeholder row does not yet show the
            // special template. The reset is queued at ApplicationIdle so it runs after the grid
            // has regenerated its rows.
            if (b.IsAddingNew)
            {
                Dispatcher.BeginInvoke(new DispatcherOperationCallback(ResetNewItemTemplate), DispatcherPriority.ApplicationIdle, dgSplitFiles);
            }
        }

        private object ResetNewItemTemplate(object arg)
        {
            // The last grid item is taken to be the placeholder row that follows the newly
            // committed row.
            DataGridRow row = Helpers.DataGridHelper.GetRow(dgSplitFiles, (dgSplitFiles.Items.Count - 1));
            if (row.Template != _newRowControlTemplate)
            {
                row.Template = _newRowControlTemplate;
                row.UpdateLayout();
            }
            return null;
        }
        #endregion
    }

    public class PagelistValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Used as a row-level rule, the value is the row's BindingGroup, and its first item is
            // the edited SplitData.
            SplitData sd = (value as BindingGroup).Items[0] as SplitData;

            // The view model is the one of the grid that holds the edited row.
            var vm = (ItemsControl.ItemsControlFromItemContainer((value as BindingGroup).Owner) as FrameworkElement).DataContext as PDFSplitViewModel;

            // An invalid page list blocks the commit and shows a message built from the view
            // model's page count.
            if (!vm.PdfFile.ValidatePagelist(sd.Pagelist))
            {
                return new ValidationResult(false, string.Format(Resources.Resources.UIValidationRangeErrorInfo, vm.PageCount));
            }

            return ValidationResult.ValidResult;
        }
    }
}
