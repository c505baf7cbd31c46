/*
 * Backs a window where the user picks schedules to export and a zip destination. The incoming
 * schedule infos are wrapped as rows, sorted by name, and handed to a SelectSchedulesViewModel.
 * The default save path is the document path with its extension replaced by .zip. Apply is enabled
 * only when at least one row is checked and the path is non-empty.
 */
using Gektor.CommonUI.Mvvm;
using Microsoft.Win32;
using FenroNia.Specifications;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Nano5dAddIn.ViewModels
{
    public class SelectSchedulesWindowViewModel : BaseWindowViewModel<Views.SelectSchedulesWindow>
    {
        public SelectSchedulesWindowViewModel(List<SpecificationInfo> schedules, string docPath)
        {
            var scheduleVMs = schedules.Select(s => new ScheduleViewModel(s, true))
                .OrderBy(vm => vm.Name)
                .ToList();
            SchedulesVM = new SelectSchedulesViewModel(scheduleVMs);
            // For example, a document named plan.dwg gives plan.zip in the same folder.
            _savePath = Path.ChangeExtension(docPath, ".zip");
            
            SelectDestinationFileCommand = new RelayCommand(o => OnSelectDestinationFileCommand());
        }

        public SelectSchedulesViewModel SchedulesVM { get; }
        
        private string _savePath;
        public string SavePath { get => _savePath; set => Set(ref _savePath, value); }
        


        #region Methods
        public List<SpecificationInfo> GetCheckedSchedules()
        {
            // Reads IsChecked directly and returns the spec infos in the sorted row order.
            return SchedulesVM.Schedules.Where(s => s.IsChecked).Select(s => s.SpecInfo).ToList();
        }
        #endregion

        protected override bool CanApply(object o)
        {
            return SchedulesVM.IsAnyScheduleSelected && !string.IsNullOrEmpty(SavePath);
        }
        
        private void OnSelectDestinationFileCommand()
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Файлы zip (*.zip)|*.zip",
                Title = "Выберите название файла для сохранения",
                FileName = SavePath,
                InitialDirectory = Path.GetDirectoryName(SavePath)
            };

            // ShowDialog returns a nullable bool. Only an explicit true replaces the path, so
            // cancelling keeps the previous one.
            if (dialog.ShowDialog() == true)
            {
                SavePath = dialog.FileName;
            }
        }
        
        #region BindableCommands
        public ICommand SelectDestinationFileCommand { get; private set; }
        #endregion
    }
}
