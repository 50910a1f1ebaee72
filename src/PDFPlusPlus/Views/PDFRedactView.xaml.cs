using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.InterProcessCommunication;
using WinForms = System.Windows.Forms;

namespace PDFPlusPlus.Views
{
  /// <summary>
  /// Interaction logic for PDFRedactView.xaml
  /// </summary>
  public partial class PDFRedactView : UserControl
  {
    /// <summary>
    /// Reference to the view's UserControl
    /// </summary>
    public static PDFRedactView RedactView;

    /// <summary>
    /// Initializes a new instance of the PDFRedactView class.
    /// </summary>
    public PDFRedactView()
    {
      InitializeComponent();
      // Each new instance replaces the static reference, so it always points at the most recently
      // constructed view.
      RedactView = this;
      this.DataContext = new PDFPlusPlus.ViewModels.PDFRedactViewModel();
      this.Loaded += PDFRedactView_Loaded;
      ((PDFPlusPlus.ViewModels.PDFRedactViewModel)this.DataContext).PropertyChanged += PDFRedactView_PropertyChanged;
    }

    private void PDFRedactView_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    private void PDFRedactView_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Method to Open a file via init screen or from menu. If a sender process is specified then the PDFFile object is called and inited for potential return back to the sender.
    /// </summary>
    /// <param name="fullfilepath"></param>
    /// <param name="senderProcessName">sender Process, if any</param>
    /// <param name="ipcRef">reference for interprocesscommunication back to sender</param>
    public void OpenFile(string filename, string fullfilepath, string senderProcessName = null, string ipcRef = null)
    {
      //Get reference to viewmodel
      PDFPlusPlus.ViewModels.PDFRedactViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFRedactViewModel;

      //check arguments
      if (fullfilepath != null && Path.GetExtension(fullfilepath).ToLower() == ".pdf" && File.Exists(fullfilepath))
      {
        // Only an existing .pdf path is taken. Otherwise the current file and sender details
        // remain.
        vm.OriginalFullPathName = fullfilepath;
        vm.OriginalFileName = filename;
        vm.SenderProcessName = senderProcessName;
        vm.sendersReference = ipcRef;
        // Senders other than "Britetro" leave SaveToBritetro unchanged.
        if (senderProcessName == "Britetro") vm.SaveToBritetro = BritetroCommunication.IsBritetroAvailable();
      }
    }


    #region Events

    #region Drag and Drop

    private void gridStamp_Drop(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(DataFormats.FileDrop))
      {
        // Only the first dropped path is used; any others are ignored.
        string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

        if (files[0] != null && File.Exists(files[0]))
        {
          PDFPlusPlus.ViewModels.PDFRedactViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFRedactViewModel;

          //For redact view only PDFs are interesting because we are modifying the content stream and that is impractical for non-PDF formats since the relationship between source and output is quite blurry

          //Inject file if it is a PDF
          if (Path.GetExtension(files[0]).ToLower() == ".pdf")
          {
            vm.OriginalFullPathName = files[0];
            // Dropped files carry no sender reference. SenderProcessName and SaveToBritetro keep
            // their earlier values.
            vm.sendersReference = null;
          }
        }
      }
    }

    #endregion

    private void lblFileName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      //Get reference to viewmodel
      PDFPlusPlus.ViewModels.PDFRedactViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFRedactViewModel;

      //check arguments
      if (vm.OriginalFullPathName.Length > 4)
      {
        // Runs only for paths longer than four characters, e.g. "a.pdf".
        PDFPlusPlus.BusinessLogic.Toolbox.OpenFile(vm.OriginalFullPathName);
      }
    }

    /// <summary>
    /// Convenience method to quickly change a namingconvention to a new top level folder when user double clicks
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void txtNamingConvension_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // The WinForms dialog is disposable, so it is wrapped in using.
      using (var fbd = new WinForms.FolderBrowserDialog())
      {
        fbd.ShowNewFolderButton = true;
        // Starts in the current text only when it names an existing folder. Otherwise the dialog
        // uses its default start folder.
        if (Directory.Exists((sender as TextBox).Text))
          fbd.SelectedPath = (sender as TextBox).Text;

        WinForms.DialogResult result = fbd.ShowDialog();
        // Cancel leaves the text unchanged; OK replaces the whole text with the chosen folder.
        if (result == WinForms.DialogResult.OK)
        {
          (sender as TextBox).Text = fbd.SelectedPath;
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
      Regex regex = new Regex("[^0-9]+");
      // Rejects composed text containing any non-digit. For example, "3" passes and "3x" does not.
      e.Handled = regex.IsMatch(e.Text);
    }

    private void lvSearchResults_SourceUpdated(object sender, DataTransferEventArgs e)
    {
      // Re-reads the lvSearchResults Items.Count into the label. GetBindingExpression returns null
      // if the label's Content binding is removed.
      lblMarkingsCount.GetBindingExpression(ContentProperty).UpdateTarget();
    }

    private void IncludeCheckBox_Click(object sender, RoutedEventArgs e)
    {
      // The same refresh runs after a result's checkbox is clicked.
      lblMarkingsCount.GetBindingExpression(ContentProperty).UpdateTarget();
    }

    #endregion

  }
}
