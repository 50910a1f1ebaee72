using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PDFPlusPlus.Dialogs
{
	/// <summary>
	/// Interaction logic for AuthorizeDlg.xaml
	/// </summary>
	public partial class AuthorizeDlg : Window
	{
		public AuthorizeDlg()
		{
			InitializeComponent();
			// Focus starts in the password box, once it is shown, so the user can type without
			// clicking first.
			Loaded += (sender, e) => m_pass.Focus();
		}

		private void m_ok_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void m_cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Enter accepts the dialog the same way OK does.
		/// </summary>
		private void m_pass_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				DialogResult = true;
				Close();
			}
		}
	}
}
