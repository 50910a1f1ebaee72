/*
 * Hosts a search-and-redact panel whose state lives in a view model set as its DataContext. A host
 * passes in a viewer and any earlier search results through SetupConnectionsWithCurrentDocument.
 * Return in the search box or the search button then runs the search, and a right-click on the
 * results opens a settings dialog. CloseConnectionsWithCurrentDocument disposes the view model and
 * clears it, after which the search handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PDFPlusPlus.Controls.ViewModels;
using PDFPlusPlus.Dialogs;
using PDFPlusPlus.Helpers;
using pdftron.PDF;

namespace PDFPlusPlus.Controls
{
    /// <summary>
    /// Interaction logic for SearchAndRedactControl.xaml
    /// </summary>
    public partial class SearchAndRedactControl : System.Windows.Controls.UserControl
    {
        internal PDFViewWPF _current_viewer = null;
        SearchAndRedactControlViewModel srModel;
        public SearchAndRedactControl()
        {
            InitializeComponent();
            srModel = new SearchAndRedactControlViewModel();
            this.DataContext = srModel;
        }
        ~SearchAndRedactControl()
        {
            // After CloseConnectionsWithCurrentDocument the field is null, so the view model is
            // not disposed a second time here.
            srModel?.Dispose();
        }
        private void SearchAndRedactControl_SearchProgress_Event(object sender, GenericProgressEventArgs e)
        {
        }
        public void SetupConnectionsWithCurrentDocument(PDFViewWPF pdfViewWPF, SearchResults searchResults = null)
        {
            // A null viewer leaves any existing connection in place.
            if (pdfViewWPF == null)
                return;
            _current_viewer = pdfViewWPF;
            this.srModel?.SetupConnectionsWithCurrentDocument(pdfViewWPF, searchResults);
        }
        public void CloseConnectionsWithCurrentDocument()
        {

            srModel?.Dispose();
            srModel = null;
            _current_viewer = null;
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.srModel?.PerformSearch();
                // Marking the key handled stops Return from routing on to other handlers.
                e.Handled = true;
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            this.srModel?.PerformSearch();
        }

        private void lvSearchResults_SourceUpdated(object sender, DataTransferEventArgs e)
        {

        }

        private void IncludeCheckBox_Click(object sender, RoutedEventArgs e)
        {
        }
        private void lvSearchResult_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var dialog = new RedactionSettingsDialog
            {
                Owner = MainWindow.AppWindow,
                DataContext = this.DataContext
            };

            dialog.ShowDialog();
        }
    }
}
