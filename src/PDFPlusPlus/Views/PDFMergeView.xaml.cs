using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using EasyPDF;
using EasyPDF.Helpers;
using EasyPDF.InterProcessCommunication;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Dialogs;
using PDFPlusPlus.InterProcessCommunication;

namespace PDFPlusPlus.Views
{
  /// <summary>
  /// Interaction logic for PDFMergeView.xaml
  /// </summary>
  public partial class PDFMergeView : UserControl
  {
    /// <summary>
    /// Reference to the view's UserControl
    /// </summary>
    public static PDFMergeView MergeView;

    /// <summary>
    /// Set only by the grid's own sort handler. While it is set, the next drag-over clears the
    /// view's sort state and the column arrows.
    /// </summary>
    private bool _issorted = false;

    /// <summary>
    /// Initializes a new instance of the PDFMergeView class.
    /// </summary>
    public PDFMergeView()
    {
      InitializeComponent();
      // Each new instance replaces the static reference, so it always points at the most recently
      // constructed view.
      MergeView = this;

      //Set DataContext
      this.DataContext = new PDFPlusPlus.ViewModels.PDFMergeViewModel();
    }

    /// <summary>
    /// Adds a file to the Merge datagrid
    /// </summary>
    /// <param name="filename">string with the filename with extension</param>
    /// <param name="fullfilepath">string with the full path + filename</param>
    /// <param name="senderProcessName">any sending process, i.e. Britetro, for purposes of generating a reference when returning back to that process</param>
    /// <param name="ipcRef">reference for interprocesscommunication back to sender</param>
    public void AddFile(string filename, string fullfilepath, string senderProcessName = null, string ipcRef = null)
    {
      //Get reference to viewmodel
      PDFPlusPlus.ViewModels.PDFMergeViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFMergeViewModel;

      //check arguments
      if (fullfilepath != null)
      {
        // A null or missing path adds nothing, but the commands are still refreshed below.
        if (File.Exists(fullfilepath))
        {
          // The extension check ignores case, so ".PDF" counts. PDFs are listed as they are; other
          // formats must pass the convertibility check or the method returns early.
          if (Path.GetExtension(fullfilepath).ToLower() == ".pdf")
          {
            //Create new PDFfile object for PDF files and add to observablecollection
            vm.PDFFiles.Add(new PDFfile(fullfilepath) { OriginalFileName = filename });
          }
          else if (FileToPDF.IsFileConvertable(fullfilepath))
          {
            // Converted without prompting the user. The list holds the converted file, while the
            // display name stays the one the caller passed.
            string pdffile = FileToPDF.ConvertFileToPDF(fullfilepath);
            vm.PDFFiles.Add(new PDFfile(pdffile) { OriginalFileName = filename });
          }
          else return;

          // Reached only when a file was added. Each call overwrites the sender details, so the
          // last added file decides where the result goes back to.
          vm.SenderProcessName = senderProcessName;
          vm.sendersReference = ipcRef;
          // Senders other than "Britetro" leave SaveToBritetro at its previous value rather than
          // resetting it.
          if (senderProcessName == "Britetro") vm.SaveToBritetro = BritetroCommunication.IsBritetroAvailable();

        }
      }
      //Update commands
      vm.InvalidateCommands();
    }

    /// <summary>
    /// Adds a file to the Merge datagrid
    /// </summary>
    /// <param name="ipcObject">The Britetro Inter Process Communication object holding all documents passed</param>
    /// <param name="senderProcessName">any sending process, i.e. Britetro, for purposes of generating a reference when returning back to that process</param>
    public void AddFiles(InterProcessCommunicationObject ipcObject, string senderProcessName = null)
    {
      //Get reference to viewmodel
      PDFPlusPlus.ViewModels.PDFMergeViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFMergeViewModel;

      //check arguments
      if (ipcObject.Files != null)
      {
        // With Files null, nothing is added, the sender details stay as they were and the commands
        // are not refreshed.
        foreach (InterProcessCommunicationFileObject fileObject in ipcObject.Files)
        {
          // A path that is not an existing PDF falls through to the convertibility check. Paths
          // that pass neither check are skipped without notice.
          if (fileObject.FullFilePath != null && Path.GetExtension(fileObject.FullFilePath).ToLower() == ".pdf" && File.Exists(fileObject.FullFilePath))
            //Create new PDFfile object for PDF files and add to observablecollection
            vm.PDFFiles.Add(new PDFfile(fileObject.FullFilePath) { OriginalFileName = fileObject.FileDescription });
          else if (FileToPDF.IsFileConvertable(fileObject.FullFilePath))
          {
            // Converted without prompting; the batch entry's FileDescription becomes the display
            // name.
            string pdffile = FileToPDF.ConvertFileToPDF(fileObject.FullFilePath);
            vm.PDFFiles.Add(new PDFfile(pdffile) { OriginalFileName = fileObject.FileDescription });
          }
        }

        // Set once per batch, even when no file in it was accepted.
        vm.SenderProcessName = senderProcessName;
        vm.sendersReference = ipcObject.Reference;
        // Besides "Britetro", the "CopyDataStruct" sender also enables saving back, subject to the
        // availability check.
        if (senderProcessName == "Britetro" || senderProcessName == "CopyDataStruct") vm.SaveToBritetro = BritetroCommunication.IsBritetroAvailable();

        //Update commands
        vm.InvalidateCommands();
      }
    }

    /// <summary>
    /// Adds files to the Merge tab's collection
    /// </summary>
    /// <param name="files"></param>
    public void AddMergeFiles(string[] files)
    {
      PDFPlusPlus.ViewModels.PDFMergeViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFMergeViewModel;
      // Uses the same -1 argument as the file picker, which calls the async variant instead.
      vm.AddFilestoCollection(files, -1);
    }


    #region Commands

    private async void btnMergeAddFiles_Click(object sender, RoutedEventArgs e)
    {
      OpenFileDialog ofd = new OpenFileDialog();
      ofd.DefaultExt = ".pdf";
      ofd.Filter = "PDF filer (*.pdf)|*.pdf";
      ofd.Multiselect = true;
      // ShowDialog returns bool?, so cancel (false) and null both skip adding.
      if (ofd.ShowDialog() == true)
      {
        string[] files = ofd.FileNames;
        ViewModels.PDFMergeViewModel vm = this.DataContext as ViewModels.PDFMergeViewModel;
        // Awaited so the UI thread stays free while the files are added.
        await vm.AddFilestoCollectionAsync(files, -1);
      }
    }

    private void MenuItemRemoveMarked_Click(object sender, RoutedEventArgs e)
    {
      PDFPlusPlus.ViewModels.PDFMergeViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFMergeViewModel;
      // Removes the row at SelectedIndex one at a time. The grid drops each removed item from its
      // selection, so the loop ends once nothing is selected. The index bound keeps RemoveAt
      // inside the collection.
      while (dgMergeFiles.SelectedItems.Count > 0 && dgMergeFiles.SelectedIndex < vm.PDFFiles.Count)
      {
        if (dgMergeFiles.SelectedIndex < vm.PDFFiles.Count)
        {
          vm.PDFFiles.RemoveAt(dgMergeFiles.SelectedIndex);
        }
      }

      // Only the process command is refreshed here, not the full InvalidateCommands used when
      // adding files.
      ((ViewModels.DelegateCommand)vm.ProcessPDFCommand).RaiseCanExecuteChanged();
    }

    private void MenuItemRemoveAll_Click(object sender, RoutedEventArgs e)
    {
      PDFPlusPlus.ViewModels.PDFMergeViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFMergeViewModel;
      vm.PDFFiles.Clear();
      ((ViewModels.DelegateCommand)vm.ProcessPDFCommand).RaiseCanExecuteChanged();
    }

    private void txtStartNumber_Wheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
      PDFPlusPlus.ViewModels.PDFMergeViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFMergeViewModel;
      // delta > 0: wheel rolled away from the user (forward)
      // delta < 0: wheel rolled towards the user (backwards)
      if (e.Delta > 0)
      {
        // No upper limit.
        vm.PageNumberStart++;
      }
      else
      if (e.Delta < 0)
      {
        // The lower bound is 1; scrolling back at 1 leaves the value unchanged.
        if (vm.PageNumberStart > 1) vm.PageNumberStart--;
      }
    }

    private void txtPageNumberOffset_Wheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
      PDFPlusPlus.ViewModels.PDFMergeViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFMergeViewModel;
      // delta > 0: wheel rolled away from the user (forward)
      // delta < 0: wheel rolled towards the user (backwards)
      if (e.Delta > 0)
      {
        vm.PageNumberOffset++;
      }
      else
      if (e.Delta < 0)
      {
        // Decrements first and then clamps to 1, so at 1 the property briefly becomes 0 before
        // returning to 1.
        vm.PageNumberOffset--;
        if (vm.PageNumberOffset < 1) vm.PageNumberOffset = 1;
      }
    }

    /// <summary>
    /// Event to increment or decrement textbox value by using the mousewhell
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void txtBox_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      //Update value in viewmodel via textbox first (in case of manual input)
      if (sender is TextBox)
      {
        // delta > 0: wheel rolled away from the user (forward)
        // delta < 0: wheel rolled towards the user (backwards)
        if (e.Delta > 0)
        {
          (sender as TextBox).Text = Toolbox.IncrementNumber((sender as TextBox).Text);
        }
        else
        if (e.Delta < 0)
        {
          (sender as TextBox).Text = Toolbox.DecrementNumber((sender as TextBox).Text);
        }
      }
    }

    /// <summary>
    /// Event to prevent input in textbox unless it is numeric only
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
    {
      // Blocks any composed text that contains a non-digit. For example, "7" passes, while "7a" or
      // "-" is rejected.
      Regex regex = new Regex("[^0-9]+");
      e.Handled = regex.IsMatch(e.Text);
    }

    private void HlTOCLink_Click(object sender, RoutedEventArgs e)
    {
      var win = new LegalBinderWindow();
      // Owned by the main window so it stays above it and closes with it. Show keeps it modeless.
      win.Owner = MainWindow.AppWindow;
      win.Show();
    }
    #endregion

    #region Sorting & Dragging

    private void DgMergeFiles_Sorting(object sender, DataGridSortingEventArgs e)
    {

      // Only the file name and "#" columns are handled here, matched by their header text, and
      // both sort by file name. Other columns keep the grid's default sorting.
      if (e.Column != null && e.Column.CanUserSort && (e.Column.Header.ToString() == PDFPlusPlus.Resources.Resources.FileName || e.Column.Header.ToString() == "#"))
      {
        // BeginInit and EndInit batch the grid refresh while the collection is reordered.
        dgMergeFiles.BeginInit();
        // Stops the grid's own view sort, so the new order is stored in the collection itself.
        e.Handled = true;

        // Anything other than ascending, including no sort yet, becomes ascending. So the first
        // click sorts A to Z and the next click Z to A.
        ListSortDirection direction = (e.Column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
        e.Column.SortDirection = direction;

        (dgMergeFiles.ItemsSource as PDFfiles).SortByFilename(direction == ListSortDirection.Ascending);

        _issorted = true;//_issorted is just a flag i use later for knowing when to respond to drag/drop events, and what to do when they occur
        dgMergeFiles.EndInit();
      }
    }

    private void DgMergeFiles_DragOver(object sender, DragEventArgs e)
    {
      //remove sort ops ...
      if (_issorted)
      {
        // The cast assumes the default view of the bound collection is a ListCollectionView.
        var listCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(dgMergeFiles.ItemsSource);
        if (listCollectionView != null)
        {
          // Removing view-level sorting lets the grid show the collection's own order again.
          listCollectionView.SortDescriptions.Clear();
          listCollectionView.CustomSort = null;

          //make all column's 'no sorting'
          foreach (DataGridColumn column in dgMergeFiles.Columns)
            column.SortDirection = null;
        }
        // Reset so this runs only on the first drag-over after a sort.
        _issorted = false;
      }
    }
    #endregion

    /// <summary>
    /// Method is called whenever user double-mouse-clicks over datagrid
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void dgMergeFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
    }
  }
}
