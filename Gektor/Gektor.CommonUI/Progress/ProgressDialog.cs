/*
 * Builds a code-only progress window for IProgressIndicator; NormsSetter runs its work from the
 * ContentRendered handler while the window is shown modally, then calls Finish. A Cancel click or
 * a close request only sets a flag, and the update methods turn it into
 * OperationCanceledException, so the work stops at its next step rather than at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Gektor.Common.Interfaces;

namespace Gektor.CommonUI.Progress
{
    /// <summary>
    /// A progress window for work that runs on the UI thread: it shows the current process and a
    /// bar up to MaxValue, and repaints on each update. Cancel, or closing the window, makes
    /// IsCancelled true, and the next update throws OperationCanceledException; Finish closes it.
    /// </summary>
    public class ProgressDialog : Window, IProgressIndicator
    {
        private readonly TextBlock _process = new TextBlock { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        private readonly ProgressBar _bar = new ProgressBar { Height = 18 };
        private bool _finished;

        public ProgressDialog()
        {
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            // IsCancel also makes Escape press this button.
            var cancel = new Button { Content = "Отмена", Width = 90, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
            cancel.Click += (sender, e) => IsCancelled = true;
            Content = new StackPanel { Margin = new Thickness(12), Children = { _process, _bar, cancel } };
            // Until Finish sets _finished, a close request is refused and counts as a cancel, so
            // the window stays open until the work notices the flag; Finish's own Close gets
            // through.
            Closing += (sender, e) =>
            {
                if (!_finished)
                {
                    IsCancelled = true;
                    e.Cancel = true;
                }
            };
        }

        public int MaxValue
        {
            get => (int)_bar.Maximum;
            set => _bar.Maximum = value;
        }

        public string CurrentProcess
        {
            get => _process.Text;
            set => _process.Text = value;
        }

        public bool IsCancelled { get; private set; }

        public void UpdateProgress()
        {
            UpdateProgress(null);
        }

        public void UpdateProgress(string currentProcess)
        {
            if (currentProcess != null)
                CurrentProcess = currentProcess;
            UpdateCurrentValue();
            ThrowIfCancelled();
        }

        public void UpdateCurrentValue()
        {
            // Capped at Maximum, so updates past MaxValue leave the bar full.
            _bar.Value = Math.Min(_bar.Value + 1, _bar.Maximum);
            // The empty Background-priority invoke lets the dispatcher handle pending rendering
            // and input, such as the Cancel click, before the work on the UI thread goes on.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        public void ReportProgress(int value, object state)
        {
            if (state is string process)
                CurrentProcess = process;
            _bar.Value = value;
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
            ThrowIfCancelled();
        }

        public void Finish()
        {
            // A repeated call returns at once instead of closing again.
            if (_finished)
                return;
            _finished = true;
            Close();
        }

        private void ThrowIfCancelled()
        {
            if (IsCancelled)
                throw new OperationCanceledException();
        }
    }
}
