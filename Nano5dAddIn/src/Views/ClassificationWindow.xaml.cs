/*
 * Window code-behind that does nothing beyond loading its XAML-defined content.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;

    public partial class ClassificationWindow : Window
    {
        public ClassificationWindow()
        {
            this.InitializeComponent();
        }
    }
}
