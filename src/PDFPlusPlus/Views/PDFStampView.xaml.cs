/*
 * Hosts one document at a time for stamping: a file arrives either through OpenFile or by being
 * dropped from Explorer or Outlook, and its path and display name are stored on the
 * PDFStampViewModel that every handler reads back from DataContext. Non-PDF files that FileToPDF
 * reports as convertible are turned into a temporary PDF first; during a drop this runs inside
 * Task.Run while IsLoadingFiles is true. Mouse-wheel handlers step numeric fields within bounds
 * taken from the view model. Menu items pass the current file to the merge, split, rotate and
 * redact tabs by selecting a fixed tab index and calling those views' static instances.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Path = System.IO.Path;
using EasyPDF.Helpers;
using PDFPlusPlus.BusinessLogic;
using MsgReader;
using EasyPDF;
using PDFPlusPlus.Helpers;
using Sentry;

namespace PDFPlusPlus.Views
{
    /// <summary>
    /// Interaction logic for PDFStampView.xaml
    /// </summary>
    public partial class PDFStampView : UserControl
    {
        /// <summary>
        /// Set in the constructor, so it always refers to the most recently constructed instance.
        /// </summary>
        public static PDFStampView StampView;
        public PDFStampView()
        {
            InitializeComponent();
            StampView = this;
            // Every handler below casts DataContext back to PDFStampViewModel, so assigning a
            // different type elsewhere would make those casts yield null.
            DataContext = new ViewModels.PDFStampViewModel()
            {
                InsertStamp = true,
                InsertPageNumbers = false,
            };
        }

        /// <summary>
        /// Returns without changing anything when the path is null, does not exist, or is neither a
        /// PDF nor convertible. Unlike the drop path, conversion here runs on the calling thread.
        /// For a converted file the display name is the given name plus ".pdf", so "report.docx"
        /// becomes "report.docx.pdf".
        /// </summary>
        public void OpenFile(string filename, string fullfilepath, string senderProcessName = null, string ipcRef = null)
        {
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            if (fullfilepath != null && File.Exists(fullfilepath))
            {
                // The extension is lowercased first, so "FILE.PDF" is taken as a PDF too.
                if (Path.GetExtension(fullfilepath).ToLower() == ".pdf")
                {
                    vm.OriginalFullPathName = fullfilepath;
                    vm.OriginalFileName = filename;
                }
                else if (FileToPDF.IsFileConvertable(fullfilepath))
                {
                    var tempfile = EasyPDF.Helpers.FileToPDF.ConvertFileToPDF(fullfilepath, false, true);
                    vm.OriginalFullPathName = tempfile;
                    vm.OriginalFileName = Path.GetFileName(filename) + ".pdf";
                }
                else
                {
                    return;
                }
                // Reached only once a file has been accepted, so an early return leaves the
                // previous sender values in place.
                vm.SenderProcessName = senderProcessName;
                vm.sendersReference = ipcRef;
                // Copies BritetroEnabled rather than true, so the box is never preset to checked
                // while saving there is disabled.
                if (senderProcessName == "Britetro") vm.SaveToBritetro = vm.BritetroEnabled;
            }
        }
        /// <summary>
        /// Reusing the DragEnter logic re-evaluates the allowed effect as the drag moves over the
        /// grid.
        /// </summary>
        private void gridStamp_DragOver(object sender, DragEventArgs e)
        {
            this.gridStamp_DragEnter(sender, e);
        }

        /// <summary>
        /// Explorer supplies FileDrop and Outlook supplies FileGroupDescriptor; both are offered as
        /// Copy and anything else is refused.
        /// </summary>
        private void gridStamp_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) //file is dragged from the explorer
            {
                e.Effects = DragDropEffects.Copy;
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptor")) //Mail. Outlook will use this to transfer via drag and drop.
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Only the first dropped item is used. The outer catch resets IsLoadingFiles so the view
        /// does not stay in the loading state after an unexpected failure.
        /// </summary>
        private async void gridStamp_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) //file is dragged from the explorer
                {
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // Any further files in a multi-file drop are ignored.
                    if (files[0] != null && File.Exists(files[0]))
                    {
                        var vm = (DataContext as ViewModels.PDFStampViewModel);
                        if (Path.GetExtension(files[0]).ToLower() == ".pdf")
                        {
                            vm.OriginalFullPathName = files[0];
                            // Clears the reference that OpenFile may have stored from a sending
                            // process, since a dropped file has no sender.
                            vm.sendersReference = null;

                            vm.CheckIfLegalBinderAndAskToOpen(vm.PdfFile);
                            return;
                        }
                        else
                        {
                            if (FileToPDF.IsFileConvertable(files[0]))
                            {
                                string tempConvertedPDF = string.Empty;
                                // Set before the await and cleared after the try, so the flag is
                                // reset whether the conversion succeeds or throws.
                                vm.IsLoadingFiles = true;
                                try
                                {
                                    // The conversion runs on a worker thread; after the await the
                                    // code continues on the UI thread, where the view-model
                                    // properties are set.
                                    await Task.Run(()=> { 
                                        tempConvertedPDF = FileToPDF.ConvertFileToPDF(files[0], false, true);
                                    });
                                    // An empty result leaves the previously loaded file in place.
                                    if (!String.IsNullOrEmpty(tempConvertedPDF))
                                    {
                                        vm.OriginalFullPathName = tempConvertedPDF;
                                        vm.OriginalFileName = Path.GetFileName(files[0]) + ".pdf";
                                        vm.sendersReference = null;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CommunicationService.submitErrorReport(ex);
                                }
                                vm.IsLoadingFiles = false;
                            }
                        }
                    }
                }
                else if (e.Data.GetDataPresent("FileGroupDescriptor")) //Mail
                {
                    var vm = (DataContext as ViewModels.PDFStampViewModel);
                    vm.IsLoadingFiles = true;

                    // Wraps the Outlook data so the descriptor yields an array of file names and
                    // FileContents yields an array of MemoryStreams, matched by index.
                    OutlookDataObject dataObject = new OutlookDataObject(e.Data);
                    string[] filenames = (string[])dataObject.GetData("FileGroupDescriptor");

                    string fileName = filenames[0];
                    // Only the first attachment name is checked and used.
                    if (Path.GetExtension(fileName.ToString()).ToLower() == ".pdf"
                        || FileToPDF.IsFileConvertable(fileName))
                    {
                        string fPath = EasyPDF.Configuration.appTempFolder;
                        // Every invalid file-name character is replaced with an underscore, so
                        // "a:b.pdf" becomes "a_b.pdf" before it is combined with the temp folder.
                        if (fileName.ToString().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        {
                            foreach (var c in Path.GetInvalidFileNameChars()) { fileName = fileName.Replace(c.ToString(), "_"); }
                        }
                        // FileMode.Create below overwrites any earlier file of the same name in
                        // the temp folder.
                        string file = Path.Combine(fPath, fileName.ToString());
                        MemoryStream[] filestreams = (MemoryStream[])dataObject.GetData("FileContents", autoConvert: true);

                        MemoryStream filestream = filestreams[0];
                        // The whole stream is copied into one array, its length cast to int, and
                        // written to disk before conversion.
                        byte[] filebytes = new byte[filestream.Length];
                        filestream.Position = 0;
                        filestream.Read(filebytes, 0, (int)filestream.Length);
                        var fs = new FileStream(file, FileMode.Create);
                        fs.Write(filebytes, 0, filebytes.Length);
                        fs.Close();
                        filestream.Close();

                        try
                        {
                            FileInfo tempFile = new FileInfo(file);
                            if (tempFile.Exists)
                            {
                                string convertedFile = null;
                                try
                                {
                                    // The extension is compared as it is, so only a lowercase
                                    // ".pdf" skips conversion.
                                    switch (tempFile.Extension)
                                    {
                                        case ".pdf":
                                            break;

                                        default:
                                            await Task.Run(()=> {
                                                convertedFile = FileToPDF.ConvertFileToPDF(tempFile.FullName, false, true);
                                            });
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed conversion is reported; only a PDF attachment is
                                    // opened directly below.
                                    CommunicationService.submitErrorReport(ex);
                                }
                                // A converted PDF takes precedence, with the sanitized attachment
                                // name used as the display name without ".pdf" appended. Otherwise
                                // a saved PDF is opened directly; if neither applies the path
                                // stays unchanged, but the sender reference is still cleared.
                                if (!String.IsNullOrEmpty(convertedFile) && File.Exists(convertedFile))
                                {
                                    vm.OriginalFullPathName = convertedFile;
                                    vm.OriginalFileName = tempFile.Name;
                                }
                                else if (tempFile.Extension == ".pdf")
                                {
                                    vm.OriginalFullPathName = tempFile.FullName;
                                }
                                vm.sendersReference = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            CommunicationService.submitErrorReport(ex);
                        }
                        vm.IsLoadingFiles = false;
                    }
                    else
                    {
                        // An attachment that is neither a PDF nor convertible is dropped without
                        // loading anything.
                        vm.IsLoadingFiles = false;
                    }
                }
            }
            catch (Exception ex)
            {
                (DataContext as ViewModels.PDFStampViewModel).IsLoadingFiles = false;
                // When Sentry is disabled the exception goes no further than resetting the loading
                // flag. When it is enabled, the drag effects, key states and offered data formats
                // are attached as extras before capture.
                if (SentrySdk.IsEnabled)
                {
                    SentrySdk.AddBreadcrumb("StampView->DropFile", "Drop", null, null, BreadcrumbLevel.Info);
                    SentrySdk.ConfigureScope(scope =>
                    {
                        scope.SetExtra("DragDrop_Effects", e.Effects.ToString());
                        scope.SetExtra("DragDrop_AllowedEffects", e.AllowedEffects.ToString());
                        scope.SetExtra("DragDrop_KeyStates", e.KeyStates.ToString());
                        scope.SetExtra("DragDrop_DataFormats", string.Join(", ", e.Data.GetFormats()));
                    });
                    SentrySdk.CaptureException(ex);
                }
            }
        }

        private void lblFileName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            Toolbox.OpenFile(vm.OriginalFullPathName);
        }

        /// <summary>
        /// Wheel up and down step AnnexNumber through Toolbox; a Delta of zero changes nothing.
        /// </summary>
        private void txtNumber_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            if (e.Delta > 0)
            {
                vm.AnnexNumber = Toolbox.IncrementNumber(vm.AnnexNumber);
            }
            else if (e.Delta < 0)
            {
                vm.AnnexNumber = Toolbox.DecrementNumber(vm.AnnexNumber);
            }
        }

        /// <summary>
        /// The start number has no upper bound but never drops below 1 by scrolling; at 1,
        /// scrolling down does nothing.
        /// </summary>
        private void txtStartNumber_Wheel(object sender, MouseWheelEventArgs e)
        {
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            if (e.Delta > 0)
            {
                vm.PageNumberStart = vm.PageNumberStart + 1;
            }
            else if (e.Delta < 0 && vm.PageNumberStart > 1)
            {
                vm.PageNumberStart = vm.PageNumberStart - 1;
            }
        }

        /// <summary>
        /// Works only once a file is loaded. Increments are clamped to PageRangeEnd; for a range of
        /// 3 to 10, scrolling up at 10 makes 11 and is set back to 10. Decrements stop at
        /// PageRangeStart.
        /// </summary>
        private void txtPageNumberOffset_Wheel(object sender, MouseWheelEventArgs e)
        {
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            if (vm.OriginalFullPathName != null)
            {
                if (e.Delta > 0)
                {
                    vm.PageNumberOffset++;
                    if (vm.PageNumberOffset > vm.PageRangeEnd) vm.PageNumberOffset = vm.PageRangeEnd;
                }
                else if (e.Delta < 0 && vm.PageNumberOffset > vm.PageRangeStart)
                {
                    vm.PageNumberOffset--;
                }
            }
        }

        /// <summary>
        /// One handler shared by several text boxes, with bounds chosen by control name. For
        /// txtPageStart with PageCount 12 and PageRangeEnd 8 the range is 1 to 8; txtPageEnd runs
        /// from max(1, PageRangeStart) to PageCount. Other boxes pass 0 and -1 to Toolbox.
        /// </summary>
        private void txtBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb != null)
            {
                string val = tb.Text;
                int start = 0;
                int end = -1;
                if (tb.Name == "txtPageStart")
                {
                    var vm = (DataContext as ViewModels.PDFStampViewModel);
                    start = 1;
                    end = Math.Min(vm.PageRangeEnd, vm.PageCount);
                }
                else if (tb.Name == "txtPageEnd")
                {
                    var vm = (DataContext as ViewModels.PDFStampViewModel);
                    start = Math.Max(1, vm.PageRangeStart) ;
                    end = vm.PageCount;
                }
                if (e.Delta > 0)
                {
                    val = Toolbox.IncrementNumber(val,start,end);
                }
                else if (e.Delta < 0)
                {
                    val = Toolbox.DecrementNumber(val, start, end);
                }
                // Text is assigned only on a real change, so bindings and change handlers are not
                // triggered by a scroll that reached a bound.
                if (tb.Text != val) { tb.Text = val; }
                // Marking the event handled keeps the wheel from also reaching ancestor elements.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Rejects any text input containing a character other than 0 to 9, so typing "a" or "-" is
        /// blocked while digits pass.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    
        private void btnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            // The dialog shares this view's DataContext, so its settings are written straight into
            // the same view model; ShowDialog blocks until it closes.
            Dialogs.AdvancedPDFFileSettings dlg = new Dialogs.AdvancedPDFFileSettings();
            dlg.Owner = MainWindow.AppWindow;
            dlg.DataContext = this.DataContext;
            dlg.ShowDialog();
        }

        private void MenuItemOpenfile_Click(object sender, RoutedEventArgs e)
        {
            var vm = (DataContext as ViewModels.PDFStampViewModel);

            // Exactly Control must be held: the file then opens in the internal non-modal viewer,
            // and any other modifier state opens it through Toolbox.
            if(Keyboard.Modifiers == ModifierKeys.Control)
            {
                PDFPlusPlus.Dialogs.ViewerDialog vd = new Dialogs.ViewerDialog(vm.OriginalFullPathName);
                vd.Owner = MainWindow.AppWindow;
                vd.Show();
                vd.Closed += ViewerDialog_Closed;
            }
            else
            { 
                Toolbox.OpenFile(vm.OriginalFullPathName);
            }
        }

        private void ViewerDialog_Closed(object sender, EventArgs e)
        {
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            // Reloads the PDF after the viewer closes so changes made there are picked up; the
            // null check covers a DataContext that has been replaced.
            vm?.ReloadPDFCommand.Execute(null);
        }

        private void MenuItemSendToMerge_Click(object sender, RoutedEventArgs e)
        {
            // Indexes 2 to 5 in these handlers must match the tab order of TabControlMain, or the
            // wrong tab is shown next to the view that receives the file.
            MainWindow.AppWindow.TabControlMain.SelectedIndex = 2;
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            PDFMergeView.MergeView.AddFile(vm.OriginalFileName, vm.OriginalFullPathName);
        }

        private void MenuItemSendToSplit_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.AppWindow.TabControlMain.SelectedIndex = 3;
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            PDFSplitView.SplitView.OpenFile(vm.OriginalFileName, vm.OriginalFullPathName);
        }

        private void MenuItemSendToRotate_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.AppWindow.TabControlMain.SelectedIndex = 4;
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            PDFRotateView.RotateView.OpenFile(vm.OriginalFileName, vm.OriginalFullPathName);
        }

        private void MenuItemSendToRedact_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.AppWindow.TabControlMain.SelectedIndex = 5;
            var vm = (DataContext as ViewModels.PDFStampViewModel);
            PDFRedactView.RedactView.OpenFile(vm.OriginalFileName, vm.OriginalFullPathName);
        }
    }
}
