using System.Windows;

namespace PDFPlusPlus.Dialogs
{
    /// <summary>
    /// The redaction settings of the search-and-redact panel whose view model is its DataContext.
    /// </summary>
    public partial class RedactionSettingsDialog : Window
    {
        public RedactionSettingsDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
