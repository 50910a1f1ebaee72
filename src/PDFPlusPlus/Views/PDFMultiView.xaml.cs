using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Windows.Data;
using PDFPlusPlus.ViewModels;
using EasyPDF;
using EasyPDF.InterProcessCommunication;
using System.ComponentModel;
using EasyPDF.Helpers;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.Dialogs;
using PDFPlusPlus.InterProcessCommunication;
using PDFPlusPlus.Properties;
using System.Windows.Input;
using EasyPDF.BusinessLogic;

namespace PDFPlusPlus.Views
{
  public partial class PDFMultiView : UserControl
  {
    public static PDFMultiView MultiView;

    public PDFMultiView()
    {
      InitializeComponent();
      // The last constructed instance is the one exposed through MultiView.
      MultiView = this;
      DataContext = new PDFMultiViewModel();
    }
      
    public void AddFile(string filename, string fullfilepath, string senderProcessName = null, string ipcRef = null)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      if (fullfilepath != null && Path.GetExtension(fullfilepath).ToLower() == ".pdf" && File.Exists(fullfilepath))
      {
        //When a non-pdf or broken pdf is added, and the function invalidates commands afterwards, the program will crash
        //if the collection is empty
        string[] a = new string[] { fullfilepath };
        string[] b = new string[] { filename };
        tmpPDFCollection.AddFilestoCollection(a, -1, b);
        tmpPDFCollection.SenderProcessName = senderProcessName;
        tmpPDFCollection.sendersReference = ipcRef;

        // Hvis vi har et specifikt Process Navn, betyder det at filen er sendt i fra et andet program,
        // og der skal derfor ikke bruges at Save File knappen i MultiView, men der skal bruges ReturToBritetroFle knappen.
        // Denne knap kommer tilsynet fordi denne property er sat til true.
        // Hvis denne property forbliver null betyder det, at filen ikke er sendet i fra et andet ptogram.
        // Hvilket også betyder at den gemte fil ikke først skal skrives til Britetro, og sendes retur til afsenderet.
        if (senderProcessName != null)
          tmpPDFCollection.SaveToBritetro = BritetroCommunication.IsBritetroAvailable();
      }
      // Runs even when the file was rejected, so the collection may be empty here.
      tmpPDFCollection.InvalidateCommands();
    }

    public void AddFiles(InterProcessCommunicationObject ipcObject, string senderProcessName = null)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      // A null file list leaves sender, reference and commands untouched.
      if (ipcObject.Files != null)
      {
        List<string> filenames = new List<string>();
        List<string> descriptions = new List<string>();
        foreach (InterProcessCommunicationFileObject tmpFile in ipcObject.Files)
        {
          //When a non-pdf or broken pdf is added, and the function invalidates commands afterwards, the program will crash
          //if the collection is empty
          if (tmpFile.FullFilePath != null && Path.GetExtension(tmpFile.FullFilePath).ToLower() == ".pdf" && File.Exists(tmpFile.FullFilePath))
          {
            // Files and descriptions are added together so their indexes stay paired in
            // AddFilestoCollection.
            filenames.Add(tmpFile.FullFilePath);
            descriptions.Add(tmpFile.FileDescription);
          }
        }

        // Sender and reference are overwritten on every call, even when no file passed the filter.
        tmpPDFCollection.SenderProcessName = senderProcessName;
        tmpPDFCollection.sendersReference = ipcObject.Reference;
        tmpPDFCollection.AddFilestoCollection(filenames.ToArray(), -1, descriptions.ToArray());

        // Hvis vi har et specifikt Process Navn, betyder det at filen er sendt i fra et andet program,
        // og der skal derfor ikke bruges at Save File knappen i MultiView, men der skal bruges ReturToBritetroFle knappen.
        // Denne knap kommer tilsynet fordi denne property er sat til true.
        // Hvis denne property forbliver null betyder det, at filen ikke er sendet i fra et andet ptogram.
        // Hvilket også betyder at den gemte fil ikke først skal skrives til Britetro, og sendes retur til afsenderet.
        if (senderProcessName != null)
          tmpPDFCollection.SaveToBritetro = BritetroCommunication.IsBritetroAvailable();

        tmpPDFCollection.InvalidateCommands();
      }
    }    

    /// <summary>
    /// No extension or existence check, and commands are not invalidated here.
    /// </summary>
    public void AddFiles(string[] files)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      tmpPDFCollection.AddFilestoCollection(files, -1);
    }
      
    private async void btnMergeAddFiles_Click(object sender, RoutedEventArgs e)
    {
      Microsoft.Win32.OpenFileDialog openpdf = new Microsoft.Win32.OpenFileDialog();
      openpdf.DefaultExt = ".pdf";
      openpdf.Filter = "PDF filer (*.pdf)|*.pdf";
      openpdf.Multiselect = true;

      if (openpdf.ShowDialog() == true)
      {
        string[] filenames = openpdf.FileNames;
        PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
        await tmpPDFCollection.AddFilestoCollectionAsync(filenames, -1);
        // Only the reference is cleared after a manual add; SenderProcessName keeps its last
        // value.
        tmpPDFCollection.sendersReference = null;
      }
    }

    private void MenuItemRemoveMarked_Click(object sender, RoutedEventArgs e)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      // Each removal drops that row from the selection, which is what ends the loop.
      while (dgMergeFiles.SelectedItems.Count > 0)
      {
        tmpPDFCollection.PDFFiles.Remove((PDFfile)dgMergeFiles.SelectedItem);
      }
      // The execute button's enabled state depends on the list, so it is re-evaluated after
      // removing.
      ((DelegateCommand)tmpPDFCollection.ProcessPDFCommand).RaiseCanExecuteChanged();
    }

    private void MenuItemRemoveAll_Click(object sender, RoutedEventArgs e)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      tmpPDFCollection.PDFFiles.Clear();
      ((DelegateCommand)tmpPDFCollection.ProcessPDFCommand).RaiseCanExecuteChanged();
    }

    private void MenuItemOCRAll_Click(object sender, RoutedEventArgs e)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      foreach (PDFfile tmp in tmpPDFCollection.PDFFiles)
      {
        tmp.MustOCRScan = true;
      }
    }

    private void MenuItemOCRNone_Click(object sender, RoutedEventArgs e)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      foreach (PDFfile tmp in tmpPDFCollection.PDFFiles)
      {
        tmp.MustOCRScan = false;
      }
    }

    private void MenuItemStampAll_Click(object sender, RoutedEventArgs e)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      foreach (PDFfile tmp in tmpPDFCollection.PDFFiles)
      {
        tmp.MustApplyStamp = true;
      }
    }

    private void MenuItemStampNone_Click(object sender, RoutedEventArgs e)
    {
      PDFMultiViewModel tmpPDFCollection = DataContext as PDFMultiViewModel;
      foreach (PDFfile tmp in tmpPDFCollection.PDFFiles)
      {
        tmp.MustApplyStamp = false;
      }
    }

    /// <summary>
    /// Seeds number, annex line and second line from the first row in the grid's current view
    /// order, so a custom sort changes which row seeds and how the rest are numbered. Each later
    /// row gets the previous row's number passed through IncrementNumber.
    /// </summary>
    private void MenuItemStampUpdater_Click(object sender, RoutedEventArgs e)
    {
      string tmpAnnexNumber = "";
      string tmpAnnexLine = "";
      string tmpSecondLine = "";
      // Commits a pending cell edit so a value still being typed is read.
      dgMergeFiles.CommitEdit();
      foreach (PDFfile tmp in dgMergeFiles.Items)
      {
        // Rows stay in the seeding branch while the carried number is empty, so leading rows with
        // a blank AnnexNumber are each reseeded and not numbered.
        if (tmpAnnexNumber.Length == 0)
        {
          tmpAnnexNumber = tmp.AnnexNumber;
          // An empty annex line on the seed row defaults to "Bilag" and is copied down.
          if (tmp.AnnexLine == null || tmp.AnnexLine.Length < 1)
            tmp.AnnexLine = "Bilag";
          tmpAnnexLine = tmp.AnnexLine;
          // Only null is replaced; an empty second line is kept and copied down.
          if (tmp.SecondLine == null)
          {
            if (Configuration.Instance.getConfiguration("DefaultSecondline").Length > 0)
              tmp.SecondLine = Configuration.Instance.getConfiguration("DefaultSecondline");
            else
              tmp.SecondLine = Properties.Resources.dsCompanyName;
          }
          tmpSecondLine = tmp.SecondLine;
          tmp.MustApplyStamp = true;
        }
        else
        {
          tmp.AnnexNumber = PDFPlusPlus.BusinessLogic.Toolbox.IncrementNumber(tmpAnnexNumber);
          tmp.AnnexLine = tmpAnnexLine;
          tmp.SecondLine = tmpSecondLine;
          tmp.MustApplyStamp = true;
          tmpAnnexNumber = tmp.AnnexNumber;
        }
      }
    }

    private void MenuItemAnnexLineCopyDown_Click(object sender, RoutedEventArgs e)
    {
      string tmpAnnexLine = "";
      string tmpSecondLine = "";
      dgMergeFiles.CommitEdit();
      foreach (PDFfile tmp in dgMergeFiles.Items)
      {
        // Rows stay in the seeding branch while the carried annex line is empty.
        if (tmpAnnexLine.Length == 0)
        {
          tmpAnnexLine = tmp.AnnexLine ?? "";
          if (tmp.SecondLine == null)
          {
            if (Configuration.Instance.getConfiguration("DefaultSecondline").Length > 0)
              tmp.SecondLine = Configuration.Instance.getConfiguration("DefaultSecondline");
            else
              tmp.SecondLine = Properties.Resources.dsCompanyName;
          }
          tmpSecondLine = tmp.SecondLine;
          tmp.MustApplyStamp = true;
        }
        else
        {
          tmp.AnnexLine = tmpAnnexLine;
          tmp.SecondLine = tmpSecondLine;
          tmp.MustApplyStamp = true;
        }
      }
    }

    private void MenuItemUnsort_Click(object sender, RoutedEventArgs e)
    {
      ListCollectionView viewSource = (ListCollectionView)CollectionViewSource.GetDefaultView(dgMergeFiles.ItemsSource);
      // Clearing CustomSort returns the view to the collection's order; only the first column's
      // sort arrow is cleared.
      viewSource.CustomSort = null;
      dgMergeFiles.Columns[0].SortDirection = (ListSortDirection?)null;
    }

    private void dgMergeFiles_Sorting(object sender, DataGridSortingEventArgs e)
    {
      // Only "Filnavn" is checked for CanUserSort; "#" is always taken over. Every other column
      // keeps the grid's default sorting.
      if ((e.Column?.CanUserSort == true && e.Column.Header.ToString() == "Filnavn") || e.Column.Header.ToString() == "#")
      {
        e.Handled = true;

        ListCollectionView viewSource = (ListCollectionView)CollectionViewSource.GetDefaultView(dgMergeFiles.ItemsSource);
        // Any direction other than Ascending, including no sort yet, becomes Ascending, so the
        // first click sorts ascending.
        ListSortDirection lsDirection = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        e.Column.SortDirection = lsDirection; 
        IComparer comp = null;
        comp = new NaturalSortComparer(lsDirection == ListSortDirection.Ascending, e.Column.SortMemberPath);

        // Sorts only the view; PDFFiles keeps its order, which is what MenuItemUnsort restores.
        viewSource.CustomSort = comp;
      }
    }

    private void dgMergeFiles_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Commits before the context menu opens so its actions see the edited value.
      dgMergeFiles.CommitEdit();
    }

    private void btnAdvanced_Click(object sender, RoutedEventArgs e)
    {
      Window w = new AdvancedPDFFileSettings()
      {
        Owner = MainWindow.AppWindow,
        DataContext = DataContext
      };
      w.ShowDialog();
    }

    private void DgMergeFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      if (sender is DataGrid)
      {
        DataGrid dg = sender as DataGrid;
        if (dg.SelectedItem != null)
        {
          // Layout is updated first so the selected row can be scrolled to.
          dg.UpdateLayout();
          dg.ScrollIntoView(dg.SelectedItem, null);
        }
      }
    }

    private void txtBox_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      if (sender is TextBox)
      {
        // Wheel up increments, wheel down decrements; a zero delta leaves the text unchanged.
        if (e.Delta > 0)
          (sender as TextBox).Text = PDFPlusPlus.BusinessLogic.Toolbox.IncrementNumber((sender as TextBox).Text, 0);
        else if (e.Delta < 0)
          (sender as TextBox).Text = PDFPlusPlus.BusinessLogic.Toolbox.DecrementNumber((sender as TextBox).Text, 0);
      }
    }
  }
}
