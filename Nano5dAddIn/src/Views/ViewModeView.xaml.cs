/*
 * Floating window for the view mode whose buttons send commands to the active drawing. Closing it
 * by the window frame asks for confirmation, while closing it through ViewModeView.Close skips the
 * prompt.
 */
namespace Nano5dAddIn.Views
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    public partial class ViewModeView : Window
    {
        private bool _isManuallyClosed = false;
        
        public ViewModeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Marks the close as intended so that Window_Closing lets it through without asking;
        /// because it is a new method rather than an override, it runs only when called through a
        /// ViewModeView reference.
        /// </summary>
        public new void Close()
        {
            _isManuallyClosed = true;
            base.Close();
        }

        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            SendCommand("5D_VIEW_MODE_SELECTION_RESET");
        }

        private void btnSaveSelected_Click(object sender, RoutedEventArgs e)
        {
            SendCommand("5D_VIEW_MODE_SAVE_ELEMENTS");
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            SendCommand("5D_VIEW_MODE_EXIT");
        }

        private static void SendCommand(string commandName)
        {
            var acDoc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

            // The trailing space ends the command string like pressing Enter, so the command runs.
            acDoc.SendStringToExecute(commandName + " ", true, false, true);
        }

        private void panelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// For a close not made through Close, the default answer is No; Yes sends the exit command
        /// and lets the window close, while No cancels the close.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_isManuallyClosed)
            {
                if (MessageBox.Show("Выйти из режима назначения сметных норм?", Constants.ProductName,
                       MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    SendCommand("5D_VIEW_MODE_EXIT");
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
