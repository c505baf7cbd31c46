using System.Windows;
using System.Windows.Input;

namespace Gektor.CommonUI.Mvvm
{
    /// <summary>
    /// The model of a dialog window: View is the window, created on first use with the model as
    /// its DataContext; the window binds its OK and Cancel buttons to ApplyCommand and
    /// CancelCommand.
    /// </summary>
    public class BaseWindowViewModel<TWindow> : ObservableObject where TWindow : Window, new()
    {
        private TWindow _view;

        public BaseWindowViewModel()
        {
            ApplyCommand = new RelayCommand(o => Apply(), CanApply);
            CancelCommand = new RelayCommand(o => Cancel());
        }

        public TWindow View => _view ??= new TWindow { DataContext = this };

        public ICommand ApplyCommand { get; }

        public ICommand CancelCommand { get; }

        protected virtual bool CanApply(object o)
        {
            return true;
        }

        /// <summary>
        /// Closes the window with a true dialog result.
        /// </summary>
        protected virtual void Apply()
        {
            View.DialogResult = true;
        }

        protected virtual void Cancel()
        {
            View.DialogResult = false;
        }
    }
}
