/*
 * Window whose code only loads its markup.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;

    public partial class WarningsWindow : Window
    {
        public WarningsWindow()
        {
            this.InitializeComponent();
        }
    }
}
