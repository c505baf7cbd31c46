namespace Nano5dAddIn.Views
{
    using System.Windows.Controls;
    using System.Windows.Input;
    using Nano5dAddIn.ViewModels;

    /// <summary>
    /// The list of schedules with check boxes; Shift presses go to the model, which checks a range
    /// of rows while Shift is held.
    /// </summary>
    public partial class SchedulesList : UserControl
    {
        public SchedulesList()
        {
            this.InitializeComponent();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            (this.DataContext as SelectSchedulesViewModel)?.PreviewKeyDownCommand.Execute(e);
        }

        private void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            (this.DataContext as SelectSchedulesViewModel)?.PreviewKeyUpCommand.Execute(e);
        }
    }
}
