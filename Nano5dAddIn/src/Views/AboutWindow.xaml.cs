namespace Nano5dAddIn.Views
{
    using System.Windows;

    /// <summary>
    /// The product's name and the add-in's version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        public string Version => typeof(AboutWindow).Assembly.GetName().Version.ToString();
    }
}
