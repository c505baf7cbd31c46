namespace Gektor.Common.Interfaces
{
    /// <summary>
    /// Progress of a long operation: a range, a current step and the name of the current process.
    /// An indicator that the user has cancelled throws OperationCanceledException from its next
    /// update.
    /// </summary>
    public interface IProgressIndicator
    {
        int MaxValue { get; set; }

        string CurrentProcess { get; set; }

        bool IsCancelled { get; }

        /// <summary>
        /// Advances one step; throws OperationCanceledException when cancelled.
        /// </summary>
        void UpdateProgress();

        /// <summary>
        /// Advances one step and, when the text is not null, shows it as the current process.
        /// </summary>
        void UpdateProgress(string currentProcess);

        /// <summary>
        /// Advances one step without throwing when cancelled; the caller checks IsCancelled.
        /// </summary>
        void UpdateCurrentValue();

        /// <summary>
        /// Sets the current step; a string state is shown as the current process.
        /// </summary>
        void ReportProgress(int value, object state);

        void Finish();
    }
}
