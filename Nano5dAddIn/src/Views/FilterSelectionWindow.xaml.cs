/*
 * Window code-behind whose constructor only loads the markup-defined content.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;

    public partial class FilterSelectionWindow : Window
    {
        public FilterSelectionWindow()
        {
            this.InitializeComponent();
        }
    }
}
