/*
 * Modal warning with header, message and footer texts; set them before showing, since these plain
 * properties raise no change notice to the bindings.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;

    /// <summary>
    /// Логика взаимодействия для WarningDialog.xaml
    /// </summary>
    public partial class WarningDialog : Window
    {
        public WarningDialog()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        public string MessageHeader { get; set; }

        public string Message { get; set; }

        public string MessageFooter { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
