using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDFPlusPlus.BusinessLogic;
using PDFPlusPlus.InterProcessCommunication;

namespace PDFPlusPlus.Views
{
  /// <summary>
  /// Interaction logic for PDFRotateView.xaml
  /// </summary>
  public partial class PDFRotateView : UserControl
  {
    /// <summary>
    /// Reference to the view's UserControl
    /// </summary>
    public static PDFRotateView RotateView;

    /// <summary>
    /// Initializes a new instance of the PDFRotateView class.
    /// </summary>
    public PDFRotateView()
    {
      InitializeComponent();
      // Each new instance replaces the static reference, so it always points at the most recently
      // constructed view.
      RotateView = this;

      //Set DataContext
      this.DataContext = new PDFPlusPlus.ViewModels.PDFRotateViewModel();

      //Set handler for display update
      ViewModels.PDFRotateViewModel vm = this.DataContext as ViewModels.PDFRotateViewModel;
      vm.PropertyChanged += RotationViewModelPropertyChanged;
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
      ViewModels.PDFRotateViewModel vm = this.DataContext as ViewModels.PDFRotateViewModel;

      //check arguments
      if (fullfilepath != null && Path.GetExtension(fullfilepath).ToLower() == ".pdf" && File.Exists(fullfilepath))
      {
        // Only an existing .pdf path is taken. Anything else leaves the current file and sender
        // details as they were.
        vm.OriginalFullPathName = fullfilepath;
        vm.OriginalFileName = filename;

        vm.SenderProcessName = senderProcessName;
        vm.sendersReference = ipcRef;

        if (senderProcessName == "Britetro") vm.SaveToBritetro = BritetroCommunication.IsBritetroAvailable();

        // The path is set first because the Checked handler returns early while it is null.
        // Checked fires only on a state change, so the handler is also called here, and Pages is
        // rebuilt when All pages is already selected.
        RadioButtonAllPages.IsChecked = true;
        RadioButton_Checked(RadioButtonAllPages, null);
      }
    }

    /// <summary>
    /// Handler for property changes of the viewmodel
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void RotationViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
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
          PDFPlusPlus.ViewModels.PDFRotateViewModel vm = this.DataContext as PDFPlusPlus.ViewModels.PDFRotateViewModel;

          //Inject file if it is a PDF
          if (Path.GetExtension(files[0]).ToLower() == ".pdf")
          {
            vm.OriginalFullPathName = files[0];
            // A dropped file has no sender reference. SenderProcessName and SaveToBritetro keep
            // their earlier values.
            vm.sendersReference = null;
            RadioButtonAllPages.IsChecked = true;
            RadioButton_Checked(RadioButtonAllPages, null);
          }
        }
      }
    }
    #endregion

    private void lblFileName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      //Get reference to viewmodel
      ViewModels.PDFRotateViewModel vm = this.DataContext as ViewModels.PDFRotateViewModel;

      //check arguments
      if (vm.OriginalFullPathName?.Length > 4)
      {
        // Reached only for paths longer than four characters, e.g. "a.pdf".
        Toolbox.OpenFile(vm.OriginalFullPathName);
      }
    }

    private void RadioButton_Checked(object sender, RoutedEventArgs e)
    {
      RadioButton rb = sender as RadioButton;

      ViewModels.PDFRotateViewModel vm = DataContext as ViewModels.PDFRotateViewModel;
      // Without a view model or a file, Pages is left as it is.
      if (vm == null || vm.OriginalFullPathName == null) return;

      // Tags must match the XAML values exactly. An unmatched tag such as "Specified" leaves the
      // typed Pages text untouched.
      if (rb.Tag.ToString() == "All")
      {
        // PageCount 5 gives "1-5"; a PageCount of 0 or 1 gives "1".
        if (vm.PageCount > 1)
          vm.Pages = "1-" + vm.PageCount.ToString();
        else vm.Pages = "1";
      }
      else
      if (rb.Tag.ToString() == "Even")
      {
        // PageCount 7 gives "2,4,6"; a PageCount of 0 or 1 gives "1".
        if (vm.PageCount > 1)
        {
          string evenpages = "2";
          for (int i = 4; i <= vm.PageCount; i = i + 2)
            evenpages = evenpages + "," + i.ToString();
          vm.Pages = evenpages;
        }
        else vm.Pages = "1";
      }
      else
      if (rb.Tag.ToString() == "Odd")
      {
        // PageCount 7 gives "1,3,5,7".
        if (vm.PageCount > 1)
        {
          string oddpages = "1";
          for (int i = 3; i <= vm.PageCount; i = i + 2)
            oddpages = oddpages + "," + i.ToString();
          vm.Pages = oddpages;
        }
        else vm.Pages = "1";
      }
      else
      if (rb.Tag.ToString() == "Portrait")
      {
        // Single-page documents get "1" without the orientation lookup.
        if (vm.PageCount > 1)
          vm.Pages = vm.PdfFile.GetPortraitPagelist();
        else vm.Pages = "1";
      }
      else
      if (rb.Tag.ToString() == "Landscape")
      {
        if (vm.PageCount > 1)
          vm.Pages = vm.PdfFile.GetLandscapePagelist();
        else vm.Pages = "1";
      }
    }

    /// <summary>
    /// rbSpecified has no Checked handler, so switching to it never rewrites Pages.
    /// </summary>
    private void TbPages_OnKeyDown(object sender, KeyEventArgs e)
    {
      //automatically check the 'pages:' radiobutton when user starts typing something
      rbSpecified.IsChecked = true;
    }

    #endregion
  }
}
