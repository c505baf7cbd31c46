/*
 * Tracks the checked state of a list of schedule rows and supports Shift range checking and bulk
 * select or deselect. The constructor records which rows start checked and subscribes to each
 * row's PropertyChanged. The key commands set a flag while Shift is held, and the change handler
 * uses that flag to copy the anchor row's state to every row between the anchor and the newly
 * toggled row. The bulk commands clear the flag while they run, so the handler does no range work.
 * GetUncheckedScheduleNames compares the current checks against the starting snapshot.
 */
using Gektor.CommonUI.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Nano5dAddIn.ViewModels
{
    public class SelectSchedulesViewModel : ObservableObject
    {
        /// <summary>
        /// Names checked at construction. This list is never updated afterwards and is the baseline
        /// for GetUncheckedScheduleNames.
        /// </summary>
        private List<string> _checkedSchedules = new List<string>();
        /// <summary>
        /// Stays at -1 until some row's IsChecked changes. Range filling needs a previous row to
        /// start from.
        /// </summary>
        private int _lastCheckedIndex = -1;
        private bool _expandedSelectionMode = false;

        public SelectSchedulesViewModel(List<ScheduleViewModel> schedules)
        {
            Schedules = schedules;
            foreach (var s in Schedules)
            {
                if (s.IsChecked)
                    _checkedSchedules.Add(s.Name);
                s.PropertyChanged += OnSchedulePropertyChanged;
            }

            SelectAllCommand = new RelayCommand(o => OnSelectAllCommand(),
                o => CanSelectAll());
            DeselectAllCommand = new RelayCommand(o => OnDeselectAllCommand(),
                o => CanDeselectAll());
            PreviewKeyDownCommand = new RelayCommand(OnPreviewKeyDown);
            PreviewKeyUpCommand = new RelayCommand(OnPreviewKeyUp);
        }

        public List<ScheduleViewModel> Schedules { get; }
        public bool IsAnyScheduleSelected => Schedules.Any(s => s.IsChecked);
        public IEnumerable<ScheduleViewModel> GetCheckedSchedules() => Schedules.Where(s => s.IsChecked);

        public List<string> GetUncheckedScheduleNames()
        {
            // The lookup gives quick membership tests and accepts duplicate names as keys.
            var checkSchedules = GetCheckedSchedules().Select(s => s.Name).ToLookup(v => v);
            var result = new List<string>();
            // Only rows that started checked can be reported. For example, starting checks {A,B}
            // and current checks {B,C} give [A]. A row that was checked later and then unchecked
            // again is not listed.
            foreach (var schedName in _checkedSchedules)
            {
                if (!checkSchedules.Contains(schedName))
                    result.Add(schedName);
            }
            return result.ToList();
        }

        #region CommandsBody
        private void OnSchedulePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is ScheduleViewModel schedule && string.Equals(e.PropertyName, nameof(ScheduleViewModel.IsChecked),
                StringComparison.Ordinal))
            {
                var index = Schedules.IndexOf(schedule);
                // Range fill needs three things: Shift held, an earlier toggle, and a different
                // row. Clicking the same row again just toggles it.
                if (_expandedSelectionMode && _lastCheckedIndex >= 0 && index != _lastCheckedIndex)
                {
                    // The anchor row's current state is copied, not the clicked row's. With anchor
                    // row 2 checked, a Shift-click on row 5 leaves rows 2 through 5 all checked,
                    // including row 5.
                    var value = Schedules[_lastCheckedIndex].IsChecked;
                    var minIndex = Math.Min(_lastCheckedIndex, index);
                    var maxIndex = Math.Max(_lastCheckedIndex, index);
                    for (var i = minIndex; i <= maxIndex; i++)
                    {
                        // Unsubscribing around each assignment stops it from re-entering this
                        // handler, which would start nested ranges and move the anchor.
                        Schedules[i].PropertyChanged -= OnSchedulePropertyChanged;
                        Schedules[i].IsChecked = value;
                        Schedules[i].PropertyChanged += OnSchedulePropertyChanged;
                    }
                }
                // The toggled row becomes the anchor for the next Shift-click, even when this
                // change was not made in Shift mode.
                _lastCheckedIndex = index;
            }
        }

        private bool CanDeselectAll() => IsAnyScheduleSelected;
        private void OnDeselectAllCommand() => SetStateForAllSchedules(false);
        private bool CanSelectAll() => Schedules.Any(s => !s.IsChecked);
        private void OnSelectAllCommand() => SetStateForAllSchedules(true);
        private void SetStateForAllSchedules(bool state)
        {
            // The flag is restored afterwards, so if Shift is still held after a bulk command,
            // later clicks still fill ranges.
            var expandedSelectionModeSave = _expandedSelectionMode;
            _expandedSelectionMode = false;
            foreach (var schedule in Schedules)
                schedule.IsChecked = state;
            _expandedSelectionMode = expandedSelectionModeSave;
        }
        private void OnPreviewKeyDown(object o)
        {
            if (o is KeyEventArgs e && (e.Key == Key.LeftShift || e.Key == Key.RightShift))
                _expandedSelectionMode = true;
        }
        private void OnPreviewKeyUp(object o)
        {
            if (o is KeyEventArgs e && (e.Key == Key.LeftShift || e.Key == Key.RightShift))
                _expandedSelectionMode = false;
        }
        #endregion

        #region BindableCommands
        public ICommand SelectAllCommand { get; private set; }
        /// <summary> Set all rows checked state to 'unchecked' </summary>
        public ICommand DeselectAllCommand { get; private set; }
        public ICommand PreviewKeyDownCommand { get; }
        public ICommand PreviewKeyUpCommand { get; }
        #endregion
    }
}
