/*
 * Modal choice of a cost update mode; the window binds to itself, and OK sets DialogResult true,
 * which closes a window shown with ShowDialog so the caller can read SelectedUpdateMode.
 */
namespace Nano5dAddIn.Views
{
    using System.Windows;
    using Gektor.Common5d.Costs;

    /// <summary>
    /// Логика взаимодействия для UpdateCostsSelectionView.xaml
    /// </summary>
    public partial class UpdateCostsSelectionView : Window
    {
        public UpdateCostsSelectionView()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        public CostsUpdateMode SelectedUpdateMode { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
