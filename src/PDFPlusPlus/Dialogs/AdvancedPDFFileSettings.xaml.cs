using System.Windows;

namespace PDFPlusPlus.Dialogs
{
    /// <summary>
    /// The settings of the Stamp or Multi view model (its DataContext) that their views do not show.
    /// </summary>
    public partial class AdvancedPDFFileSettings : Window
    {
        public AdvancedPDFFileSettings()
        {
            InitializeComponent();
        }
    }
}
