/*
 * Hosts a SelectSchedulesViewModel in the settings window and, before applying, warns when
 * schedules that started checked have since been unchecked. Apply reaches the base implementation
 * only when nothing was unchecked or the user confirms the warning dialog.
 */
using Gektor.CommonUI.Mvvm;
using Nano5dAddIn.Views;
using FenroNia.Specifications;
using System.Collections.Generic;
using System.Linq;

namespace Nano5dAddIn.ViewModels
{
    public class SettingsWindowViewModel : BaseWindowViewModel<SettingsWindow>
    {
        public SettingsWindowViewModel(List<ScheduleViewModel> schedules)
        {
            SchedulesVM = new SelectSchedulesViewModel(schedules);
        }

        public SelectSchedulesViewModel SchedulesVM { get; }
        
        public List<SpecificationInfo> GetCheckedSpecs()
        {
            return SchedulesVM.GetCheckedSchedules().Select(s => s.SpecInfo).ToList();
        }
        
        protected override void Apply()
        {
            var uncheckedSchedNames = SchedulesVM.GetUncheckedScheduleNames();
            if (uncheckedSchedNames.Any())
            {
                // The wording switches between singular and plural by count. For example, three
                // names give a plural header showing the count 3, followed by the names on
                // separate lines.
                var isSingle = uncheckedSchedNames.Count == 1;
                var messageHeader = $"Была отменена выгрузка {(isSingle ? "спецификации " : $"спецификаций ({uncheckedSchedNames.Count}):")}";
                var message = string.Join("\n", uncheckedSchedNames);
                var messageFooter = $"Если с {(isSingle ? "её" : "их")} использованием были назначены сметные нормы, " +
                                    $"то они могут быть некорректны.\nПродолжить?";
                var dialog = new WarningDialog
                {
                    MessageHeader = messageHeader,
                    Message = message,
                    MessageFooter = messageFooter,
                    Title = View.Title
                };
                // Any result other than an explicit true, including closing the dialog, skips
                // base.Apply.
                if (dialog.ShowDialog() != true)
                    return;
            }
            base.Apply();
        }
    }
}
