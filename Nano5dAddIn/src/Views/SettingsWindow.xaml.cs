/*
 * Code-behind for a WPF window whose constructor just loads its XAML.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;

    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            this.InitializeComponent();
        }
    }
}
