/*
 * Code-behind for a WPF window; all content and behavior come from XAML.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;

    public partial class SelectNormsWindow : Window
    {
        public SelectNormsWindow()
        {
            this.InitializeComponent();
        }
    }
}
