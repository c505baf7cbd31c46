/*
 * Window code-behind that only builds its XAML content when constructed.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;

    public partial class SelectSchedulesWindow : Window
    {
        public SelectSchedulesWindow()
        {
            this.InitializeComponent();
        }
    }
}
