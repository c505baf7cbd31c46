/*
 * A dialog that binds to its own EstimateNo property; OK sets DialogResult to true and closes the
 * window.
 */
using System.Windows;

namespace Nano5dAddIn.Windows
{
	public partial class EstimateNoDialog: Window
	{
		public EstimateNoDialog()
		{
			InitializeComponent();
			DataContext = this;
		}

		public string EstimateNo { get; set; }

		private void OnButtonOkClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}
	}
}
