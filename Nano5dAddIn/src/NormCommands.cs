/*
 * Registers host commands, through the Teigha CommandMethod attribute, that assign, import,
 * export, delete and exclude estimate norms, export schedules, select elements by their norm
 * state, and show help and the about window. Most commands first return early if App reports the
 * norm-setting module as running or if CheckValidProduct fails. Then they read handles from the
 * current selection or a modal window, opened over the main window with
 * Application.ShowModalWindow, and pass them to NormsSetter, NormsLoader, NormsCollector,
 * SchedulesExporter or Metadata5dInterop. Each command that has a try/catch reports an exception
 * in a message box, and some also log it through Serilog. The nested Data5dCollection groups model
 * element data for the filter-selection window and is filled while a progress dialog is open.
 */
using Gektor.Common;
using Gektor.Common.Utils;
using Gektor.Common5d;
using HostMgd.ApplicationServices;
using Microsoft.Win32;
using Nano5dAddIn.Help;
using Nano5dAddIn.Specifications;
using Nano5dAddIn.Utils;
using Nano5dAddIn.ViewModels;
using Nano5dAddIn.Views;
using FenroNia.Norms;
using FenroNia.Specifications;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Application = HostMgd.ApplicationServices.Application;

namespace Nano5dAddIn
{
    /// <summary>
    /// Holds the command handlers. The only member that is not a method or the nested collection
    /// class is a string constant, so the handlers keep no instance state between calls.
    /// </summary>
    public class NormCommands
    {
        private const string NotImplementedMsg = "Команда ещё не реализована!";

        /// <summary>
        /// Проверят допустимость работы надстройки в текущем продукте и выдает сообщение при необходимости.
        /// </summary>
        /// <returns>Возвращает true, если работа разрешена.</returns>
        public static bool CheckValidProduct()
        {
            // The product flag comes from the App singleton, and this check does nothing else.
            // Callers are expected to return as soon as it yields false, because the user has
            // already seen the warning.
            if (!App.Instance.SupportedProduct)
            {
                // Hand is the stop-style icon. The same icon is used here as for errors, because
                // the add-in cannot work in this product at all.
                MessageBox.Show("Надстройка 5D Смета не может быть запущена в текущей конфигурации!\n" +
                                "Для экспорта данных в 5D Смета необходимо использовать nanoCAD BIM Конструкции или Model Studio CS.",
                    Constants.ProductName
                    , MessageBoxButton.OK
                    , MessageBoxImage.Hand);
                // False tells the calling command to stop, with no further message.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Назначает сметные нормы. Открывает окно назначения.
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_SET", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSetCommand()
        {
            // The || short-circuits. While the norm-setting module is running, CheckValidProduct
            // is never called, so the command ends without showing the product warning.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            // Assigning norms needs the separate norm-setting module, so this command is refused
            // in autonomous mode, read from the registry. The export and import commands do not
            // make this check.
            if (RegistryTools.IsAutonomousMode())
            {
                MessageBox.Show($"Модуль назначения сметных норм не установлен. Команда недоступна!", 
                    Constants.ProductName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Activation is switched off inside the try, so the finally block turns it back on for
            // every exit. That includes the early return when the handle dialog is cancelled, and
            // any exception.
            try
            {
                // Отключим событие перехода между документами, т.к. будут
                // открываться, закрываться и переключаться между ними
                Application.DocumentManager.DocumentActivationEnabled = false;

                // Returns the current selection, or the handles ticked in the norm-selection
                // window when nothing is selected.
                var handles = GetSelectedObjectHandles();
                // Null means the user closed the selection window without confirming. An empty
                // list is not null, so it still goes on to SetNorms.
                if (handles == null) return;

                var result = NormsSetter.SetNorms(handles);
                // The result is compared with false, so any value other than false counts as
                // success here.
                if (result == false)
                {
                    MessageBox.Show("Не удалось назначить сметные нормы!", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                // Unlike some commands below, this handler adds the stack trace to the message
                // text.
                MessageBox.Show("Произошла ошибка " + ex.Message + "\n" + ex.StackTrace, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                // Включим обратно
                Application.DocumentManager.DocumentActivationEnabled = true;
            }
            
        }

        /// <summary>
        /// Экспорт элементов в xml. Диалог выбора файла.
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_ELEMENTS_EXPORT", Teigha.Runtime.CommandFlags.UsePickSet)]
        public void ElementsExportCommand()
        {
            // Same guard order as the other model commands: module check first, then product
            // check.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            try
            {
                // Uses the same selection-or-dialog source as norm assignment, so with an empty
                // selection the user picks elements in the norms window.
                var handles = GetSelectedObjectHandles();
                if (handles == null) return;

                // The dialog is the Microsoft.Win32 one, and its ShowDialog returns a nullable
                // bool.
                var dialog = new SaveFileDialog
                {
                    Filter= "5D XML-файлы (*.xml)|*.xml"
                };

                // The file is chosen after the elements, so cancelling the element window never
                // opens the save dialog.
                var result = dialog.ShowDialog();
                // Comparing with true treats both false and null as a cancel.
                if (result != true)
                {
                    return;
                }

                // The same nullable variable is reused for the export result, so only an explicit
                // false triggers the failure message.
                result = NormsSetter.ElementsExport(dialog.FileName, handles);
                if (result == false)
                {
                    MessageBox.Show("Не удалось выгрузить элементы в " + dialog.FileName, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message + "\n" + ex.StackTrace, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Для режима назначения обработанным нормам. Получает список хэндлов из текущего выделения или,
        /// если выделение пустое, из открытого диалогового окна с фильтром по нормам + наличие нормы в текущем выделении
        /// </summary>

        private static List<string> GetSelectedObjectHandles()
        {
            // With a pick set, an existing selection is used directly. For example, three selected
            // objects return their three handles and no window opens.
            var selHandles = SelectionUtils.GetCurrentSelectionHandles();

            // Если нет элементов в выделении, то открываем окно со всеми нормами и выделяем их
            if (!selHandles.Any())
            {
                // The view model gets the active document's AcadDocument object to list the norms
                // in the model.
                var model = new SelectNormsViewModel(Application.DocumentManager.MdiActiveDocument.AcadDocument);
                // The window is modal to the main application window. Its result is a nullable
                // bool.
                var res2 = Application.ShowModalWindow(Application.MainWindow.Handle, model.View, false);
                // Anything but true, including closing the window, is a cancel, reported to
                // callers as null.
                if (res2 != true)
                {
                    return null;
                }

                // Replaces the empty selection list with the rows ticked in the window. This list
                // may itself be empty.
                selHandles = model.SelectedHandles; // Нормы, отмеченные в таблице
            }

            // Either the unchanged selection or the window result. Null is returned only on
            // cancel.
            return selHandles;
        }

        /// <summary>
        /// Имопорт элементов из XML. Диалог выбора файла.
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_ELEMENTS_IMPORT")]
        public void ElementsImportCommand()
        {
            // Import needs no selection, so this command has no UsePickSet flag and starts
            // directly with the file dialog.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            try
            {

                var dialog = new OpenFileDialog
                {
                    Filter = "5D XML-файлы (*.xml)|*.xml"
                };

                // Returns null or false when the dialog is dismissed. Both are rejected by the
                // check below.
                var result = dialog.ShowDialog();
                if (result != true)
                {
                    return;
                }

                // The import works only from the chosen file path. No handles are passed.
                result = NormsSetter.ElementsImport(dialog.FileName);
                if (result == false)
                {
                    // Reported only when the import explicitly returns false.
                    MessageBox.Show("Не удалось загрузить сметные нормы из " + dialog.FileName, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message + "\n" + ex.StackTrace, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Удаление назначенных норм.
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_DELETE", Teigha.Runtime.CommandFlags.UsePickSet)]
        public void NormsDeleteCommand()
        {
            // No try/catch follows in this handler, so any exception from the selector or loader
            // goes to the host.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
                return;

            // An empty selection switches the command to whole-model mode. Both the question and
            // the search scope below depend on this.
            var entitiesToDelete = SelectionUtils.GetCurrentSelectionHandles();
            var hasSelection = entitiesToDelete.Any();
            // The question is built now but is asked only after the check below confirms there is
            // something to delete.
            var question = hasSelection
                ? "Удалить сметные нормы для выбранных элементов?"
                : "Удалить ВСЕ сметные нормы из модели?";

            // Only the active document is searched. Its AcadDocument object is passed to the norm
            // helpers.
            var doc = Application.DocumentManager.MdiActiveDocument.AcadDocument;
            // Passing null instead of a handle list widens the search to every entity in the
            // model. The third argument is true in both branches.
            var norms = hasSelection
                ? NormsSelector.GetEntitiesWithNorms(doc, entitiesToDelete, true)
                : NormsSelector.GetEntitiesWithNorms(doc, null, true);

            // With nothing to delete the user gets an information message and is never asked to
            // confirm.
            if (!norms.Any())
            {
                // The wording changes between selection and whole model to match the search scope.
                MessageBox.Show($"В {(hasSelection ? "выборке" : "модели")} отсутствуют элементы с назначенными сметными нормами",
                    Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only an explicit Yes deletes anything. No or closing the box leaves the model
            // unchanged.
            if (MessageBox.Show(question, Constants.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The handles go in as a set, so a duplicate handle is passed once. The third
                // argument is null.
                NormsLoader.DeleteNorms(doc, norms.ToHashSet(), null);
            }
        }
        /// <summary>
        /// Выгрузка сметных норм. Выбор элементов и запись в хмл.
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_EXPORT")]
        public void NormsExportCommand()
        {
            // Keeps the same module and product guard as the working commands, so these messages
            // come first.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            MessageBox.Show(NotImplementedMsg, Constants.ProductName);
        }
        /// <summary>
        /// Копирование норм с элемента на элемент.
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_COPY")]
        public void NormsCopyCommand()
        {
            // Same guard as the other norm commands, before the message below.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            MessageBox.Show(NotImplementedMsg, Constants.ProductName);
        }

        /// <summary>
        /// Исключение элементов из сметных расчетов
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_EXCLUDE", Teigha.Runtime.CommandFlags.UsePickSet)]
        public void NormsExcludeCommand()
        {
            // Exclusion needs an explicit selection. There is no whole-model fallback, unlike
            // deletion.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Count is used instead of Any, so the selection helper's result is a collection
                // with a Count property.
                var handles = SelectionUtils.GetCurrentSelectionHandles();
                // An empty selection ends the command with a hint and does not open any window.
                if (handles.Count == 0)
                {
                    MessageBox.Show("Для исключения элементов из сметных расчетов необходимо выбрать элементы",
                        Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var question = "Исключить выбранные элементы из сметных расчетов?";
                // Only Cancel aborts. Closing the box with its close button also returns Cancel
                // for an OKCancel box.
                if (MessageBox.Show(question, Constants.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                {
                    return;
                }

                // Marks the selected handles as excluded in the active document. The reverse
                // lookup is the select-excluded command below.
                NormsCollector.SetExcludedElements(doc.AcadDocument, handles);
            }
            catch (Exception ex)
            {
                // This catch shows only the message, without the stack trace.
                MessageBox.Show("Произошла ошибка " + ex.Message, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Экспорт спецификаций по профилям спецификаций. Открывается окно выбора спецификаций.
        /// Каталог записи либо каталог чертежа либо Мои документы
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SCHEDULES_EXPORT")]
        public void SchedulesExportCommand()
        {
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            try
            {
                // Profiles are read before the path is worked out, and all of them go to the
                // selection window.
                var infos = SpecificationsManager.GetAllSpecificationProfiles(Application.DocumentManager.MdiActiveDocument.AcadDocument);
                // The database file name is the default output location offered to the window.
                var path = Application.DocumentManager.MdiActiveDocument.Database.Filename;

                // Если файл первый раз в сохранен (шаблон), то сохраняем спецификации в папку мои документы
                if (Path.GetExtension(path).Equals(".dwt", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For a document that still has a template as its file, the document name is
                    // taken instead. For example, a template file name with document name
                    // Drawing1.dwg gives Drawing1.dwg.
                    path = Path.GetFileName(Application.DocumentManager.MdiActiveDocument.Name);
                    // That name is placed in the user's Documents folder, which gives the full
                    // default path, for example Documents\Drawing1.dwg.
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), path);
                }

                // The computed path is only a starting value. The path actually used is read back
                // from the model's SavePath after the window closes.
                var model = new SelectSchedulesWindowViewModel(infos, path);
                var res = Application.ShowModalWindow(Application.MainWindow.Handle, model.View, false);
                // Schedules are exported only when the window returns true. Any other result ends
                // the command quietly.
                if (res == true)
                {
                    // Only the schedules ticked in the window are exported, to the path the user
                    // confirmed there.
                    res = SchedulesExporter.ExportSchedules(model.GetCheckedSchedules(), model.SavePath);
                    if (res == false)
                    {
                        MessageBox.Show("Не удалось экспортировать спецификации в " + model.SavePath, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message + "\n" + ex.StackTrace, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Открывает окно для сохранения выбранной спецификации в свойства модели. Спецификации, которые помечены, сохраняются в xml
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_SETTINGS")]
        public void NormsSettingsCommand()
        {
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            try
            {
                // The list passed in already has ticks for the specifications saved in the
                // document, so the window opens with the current choice.
                var model = new SettingsWindowViewModel(GetSchedules());
                // Nothing is written unless the window is confirmed with a true result.
                var res = Application.ShowModalWindow(Application.MainWindow.Handle, model.View, false);
                if (res == true)
                {
                    // The ticked items replace the stored export list of the active document
                    // through Metadata5dInterop.
                    var checkedSchedules = model.GetCheckedSpecs();
                    Metadata5dInterop.SetSpecsForExport(Application.DocumentManager.MdiActiveDocument.AcadDocument, checkedSchedules);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message + "\n" + ex.StackTrace, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Список спецификаций с установленными чек-боксами, если профиль лежит в модели. 
        /// Список содержит все из докалибрейтов + все из модели, если их нет в списка докалибрейтов.
        /// Спецификации из модели, если их нет в докалибрейте, помечены как удаленные и недоступны для выбора.
        /// </summary>
        /// <returns>Список моделей для отображения</returns>
        private static List<ScheduleViewModel> GetSchedules()
        {
            // Both the profile list and the saved names come from the same active document.
            var document = Application.DocumentManager.MdiActiveDocument.AcadDocument;
            // Only these profiles become rows. A saved name with no matching profile does not
            // appear in the list.
            var profiles = SpecificationsManager.GetAllSpecificationProfiles(document);
            // Saved specifications are matched by DisplayName, collected into a set for fast
            // lookups.
            var savedSpecNames = Metadata5dInterop.GetSpecsForExport(document).Select(s => s.DisplayName).ToHashSet();

            // Every row starts unticked and is sorted by Name, so the window order does not depend
            // on how the profiles were returned.
            var profileVms = profiles.Select(s => new ScheduleViewModel(s, false)).OrderBy(svm => svm.Name).ToList();
            foreach (var pvm in profileVms)
            {
                // A row is ticked when its Name equals a saved DisplayName. For example, a saved
                // name "Walls" ticks the profile row named "Walls". Matching is by exact string.
                if (savedSpecNames.Contains(pvm.Name))
                {
                    pvm.IsChecked = true;
                }

                // CheckLegacy is set on every row, ticked or not.
                pvm.CheckLegacy = true;
            }

            return profileVms;
        }

        /// <summary>
        /// Справка
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_HELP")]
        public void NormsHelpCommand()
        {

            // Help has no product or module check, so it also runs in unsupported configurations.
            try
            {
                RunHelp();
            }
            catch (Exception ex)
            {
                // The failure is logged before the user sees it, so the exception details survive
                // in the log.
                Serilog.Log.Error(ex, "Help Failed");
                System.Windows.MessageBox.Show("Ошибка вызова справки:\n" + ex.Message, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Запускает .chm файл со справкой. Отображение топика выполняется командой "_htmlhelp flags;filepath;mapid;data[;...]
        /// </summary>
        private void RunHelp()
        {
            // The registry value is a path inside the program folder. Only its directory is used
            // below.
            string pathToFile = RegistryTools.GetServerPathFromRegistry(); // Получаем путь к папке с программой по данным из реестра
            // With no registry entry, help returns silently and the user sees no message.
            if (String.IsNullOrEmpty(pathToFile)) return;
            // The help file is expected in the same directory as the registered path.
            string chmFile = Path.Combine(Path.GetDirectoryName(pathToFile), "bsm.chm");
            // hh.exe is looked up under the Windows root from SYSTEMROOT, not through the search
            // path.
            string windir = Environment.GetEnvironmentVariable("SYSTEMROOT");
            // Declared outside the try so the finally block can release it even if Start throws.
            System.Diagnostics.Process process = null;
            try
            {
                process = new System.Diagnostics.Process();
                // A null SYSTEMROOT makes Path.Combine throw. The help command's catch reports
                // that.
                process.StartInfo.FileName = Path.Combine(windir, "hh.exe");
                // The topic id is passed to hh.exe with -mapid so the help opens on the add-in's
                // page rather than the table of contents. The file path is quoted, as it may hold
                // spaces.
                process.StartInfo.Arguments = "-mapid " + Topics.Hlp_Plugin_nanoCAD.ToString() + " \"" + chmFile + "\"";
                // The viewer runs on its own. This method does not wait for it to exit.
                process.Start();
            }
            finally
            {
                if (process != null)
                {
                    // Close frees this Process object's handle and leaves the started help viewer
                    // running.
                    process.Close();
                }
            }
        }

        /// <summary>
        /// Окно с информацией о версии
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_ABOUT")]
        public void NormsAboutCommand()
        {
            // Like help, the about window runs without the product and module checks.
            try
            {
                var model = new AboutWindow();
                // The dialog result is ignored, because the window only shows information.
                Application.ShowModalWindow(Application.MainWindow.Handle, model, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message + "\n" + ex.StackTrace, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выделение добавленных элементов
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECT_ADDED", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectAddedCommand()
        {
            // Selection commands check only the product. They still run while the norm-setting
            // module is active.
            if (!CheckValidProduct())
            {
                return;
            }

            try
            {
                // The notion of newly added elements is decided entirely inside NormsSelector for
                // the active document.
                var addedHandles = NormsSelector.GetNewlyAddedElements(Application.DocumentManager.MdiActiveDocument.AcadDocument);
                // An empty result leaves the current selection unchanged and shows a message
                // instead.
                if (addedHandles.Any())
                {
                    // The found handles become the document's selection. The Redraw flag on the
                    // command covers the display update.
                    SelectionUtils.SelectEntitiesByHandles(addedHandles);
                }
                else
                {
                    MessageBox.Show("В модели отсутствуют добавленные элементы",
                        Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged first, so the full details survive even though the
                // message box shows only its text.
                Serilog.Log.Error(ex, "NormsSelectAddedCommand failed");
                MessageBox.Show("Произошла ошибка " + ex.Message,
                    Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выделение измененных элементов
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECT_CHANGED", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectChangedCommand()
        {
            // Same pattern as selecting added elements, but the handle source is the
            // changed-elements query.
            if (!CheckValidProduct())
            {
                return;
            }

            try
            {
                // Which changes count is decided inside NormsSelector.
                var changedHandles = NormsSelector.GetChangedElements(Application.DocumentManager.MdiActiveDocument.AcadDocument);
                if (changedHandles.Any())
                {
                    // Replaces the current selection with the changed elements.
                    SelectionUtils.SelectEntitiesByHandles(changedHandles);
                }
                else
                {
                    MessageBox.Show("В модели отсутствуют изменённые элементы со сметными нормами",
                        Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "NormsSelectChangedCommand failed");
                MessageBox.Show("Произошла ошибка " + ex.Message,
                    Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выделение с фильтрами
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECT_EX", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectFilterCommand()
        {
            // Only the product is checked. The filter window can run while the norm module is
            // active.
            if (!CheckValidProduct())
            {
                return;
            }

            try
            {
                // The dialog is created first and the data gathering is attached to it, so the
                // work happens while it is visible.
                var progressDialog = new Gektor.CommonUI.Progress.ProgressDialog { Title = Constants.ProductName, 
                    CurrentProcess = "Получение элементов" };
                var cadDoc = Application.DocumentManager.MdiActiveDocument.AcadDocument;
                // Captured by the handler below. It stays null if collection fails, is cancelled,
                // or never runs.
                Data5dCollection data5dCollection = null;

                // Накапливаем данные по 5d в отдельном потоке, т.к. проходимся по всем примитивам чертежа
                progressDialog.ContentRendered += (sender, e) =>
                {
                    // Runs when the dialog content is first rendered. CreateCollection reports
                    // progress through the same dialog and calls Finish on it in its finally
                    // block.
                    data5dCollection = Data5dCollection.CreateCollection(cadDoc, progressDialog);
                };

                // Returns after the progress dialog closes. Only then is the captured collection
                // read.
                Application.ShowModalWindow(Application.MainWindow.Handle, progressDialog, false);

                // Null covers both cancellation and errors. CreateCollection has already shown any
                // error, so the command just ends.
                if (data5dCollection == null)
                {
                    return;
                }

                // A collection can exist yet hold no data. That case gets its own warning.
                if (!data5dCollection.Any())
                {
                    MessageBox.Show("Не найдено поддерживаемых элементов в модели!", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            
                // The grouped dictionaries drive the filters. The window returns the chosen
                // handles.
                var model = new FilterSelectionWindowViewModel(cadDoc, data5dCollection);
                var res = Application.ShowModalWindow(Application.MainWindow.Handle, model.View, false);
                if (res == true)
                {
                    // Selection is applied first, so the isolate command below acts on these
                    // objects.
                    SelectionUtils.SelectEntitiesByHandles(model.Handles);

                    // Isolation is optional and is only requested when the user asked for it in
                    // the window.
                    if (model.IsolateSelection)
                    {
                        // Если изолирование объектов включено в nanoCAD
                        Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_isolateobjects ", true, false, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch shows only the message text.
                MessageBox.Show("Произошла ошибка " + ex.Message, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выделение из файла
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECT_FROM_FILE", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectFromFileCommand()
        {
            if (!CheckValidProduct())
            {
                return;
            }

            // Only plain-text files are offered. Parsing and matching the identifiers happens
            // inside SelectionUtils.
            var dialog = new OpenFileDialog
            {
                Filter = "Файлы выбора элементов (*.txt)|*.txt"
            };

            var result = dialog.ShowDialog();
            // A cancelled dialog ends the command without a message.
            if (result == true)
            {
                // False covers a file whose identifiers do not resolve in this drawing, which is
                // why the message mentions another project.
                if (!SelectionUtils.SelectEntitiesFromFile(dialog.FileName))
                {
                    MessageBox.Show("Не удалось выбрать элементы из файла!\n" +
                                    "Возможно идентификаторы принадлежат другому проекту.", Constants.ProductName,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Очистить выделение
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECTION_CLEAR", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectionClearCommand()
        {
            if (!CheckValidProduct())
            {
                return;
            }

            // Setting an empty ObjectId array as the implied selection clears the pick set of the
            // active document.
            Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(new Teigha.DatabaseServices.ObjectId[0]);
        }

        /// <summary>
        /// Режим назначения норм: выделить элементы, переданные в модуль назначения
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_VIEW_MODE_SELECTION_RESET", Teigha.Runtime.CommandFlags.Redraw)]
        public void ViewModeSelectionResetCommand()
        {
            // No product or module check. It reselects whatever handles App keeps for the
            // norm-setting mode.
            SelectionUtils.SelectEntitiesByHandles(App.SelectedIdsModuleSetNorms);
        }

        /// <summary>
        /// Режим назначения норм: загрузить нормы, сохранённые модулем назначения
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_VIEW_MODE_SAVE_ELEMENTS")]
        public void ViewModeSaveElementsCommand()
        {
            // Only the boolean result is checked. Any exception from the setter reaches the host.
            if (!NormsSetter.SaveViewModeNorms())
            {
                MessageBox.Show("Не удалось загрузить сметные нормы!", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выход из режима назначения норм
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_VIEW_MODE_EXIT")]
        public void ViewModeExitCommand()
        {
            // Delegates all mode cleanup to NormsSetter. There are no checks or messages here.
            NormsSetter.ExitViewMode();
        }

        /// <summary>
        /// Назначение набора норм выделенным элементам
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_NORMS_CLASSIFICATION", Teigha.Runtime.CommandFlags.UsePickSet)]
        public void NormsClassificationCommand()
        {
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            try
            {
                // A set of norms is assigned only to an existing selection. There is no dialog
                // fallback.
                var handles = SelectionUtils.GetCurrentSelectionHandles();
                if (!handles.Any())
                {
                    MessageBox.Show("Для назначения набора норм необходимо выбрать элементы",
                        Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The window starts from the classifier file path stored in settings.
                var model = new ClassificationWindowViewModel(handles, SettingsInterop.GetClassifierFilePath());
                var res = Application.ShowModalWindow(Application.MainWindow.Handle, model.View, false);
                // The classifier path is saved before the result is checked, so a file chosen in
                // the window is remembered even when the user cancels.
                SettingsInterop.SetClassifierFilePath(model.Classificator);
                // The parameter is written only when the window is confirmed.
                if (res == true)
                {
                    // Writes the selected classifier item's Id to every selected handle, under the
                    // parameter name from settings.
                    NormsLoader.SaveClassifierParameter(Application.DocumentManager.MdiActiveDocument.AcadDocument, handles,
                        SettingsInterop.GetClassificationParameterName(), model.SelectedItem.Model.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выделить элементы с назначенными сметными нормами
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECT_WITH_NORMS", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectWithNormsCommand()
        {
            if (!CheckValidProduct())
            {
                return;
            }

            try
            {
                // Null means the whole model. The third argument is false here, where the delete
                // command passes true.
                var handlesWithNorms = NormsSelector.GetEntitiesWithNorms(Application.DocumentManager.MdiActiveDocument.AcadDocument, null, false);

                if (handlesWithNorms.Any())
                {
                    // Selects every found element in one call.
                    SelectionUtils.SelectEntitiesByHandles(handlesWithNorms);
                }
                else
                {
                    MessageBox.Show("В модели отсутствуют элементы с назначенными сметными нормами",
                        Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "NormsSelectWithNormsCommand failed");
                MessageBox.Show("Произошла ошибка " + ex.Message,
                    Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выделить элементы без сметных норм
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECT_WITHOUT_NORMS", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectWithoutNormsCommand()
        {
            if (!CheckValidProduct())
            {
                return;
            }

            try
            {
                // Elements without norms come from a dedicated query. They are not derived from
                // the with-norms list.
                var handlesWithoutNorms = NormsSelector.GetEntitiesWithoutNorms(Application.DocumentManager.MdiActiveDocument.AcadDocument);

                if (handlesWithoutNorms.Any())
                {
                    // The result replaces the current selection.
                    SelectionUtils.SelectEntitiesByHandles(handlesWithoutNorms);
                }
                else
                {
                    MessageBox.Show("В модели отсутствуют элементы, для которых не назначены сметные нормы",
                        Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message,
                    Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Выбрать элементы, исключенные из сметных расчетов
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SELECT_EXCLUDED", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsSelectExcludedCommand()
        {
            if (!CheckValidProduct())
            {
                return;
            }

            try
            {
                // This query reads back what the exclude command stored through NormsCollector.
                var handlesExcluded = NormsSelector.GetExcludedElements(Application.DocumentManager.MdiActiveDocument.AcadDocument);

                if (handlesExcluded.Any())
                {
                    SelectionUtils.SelectEntitiesByHandles(handlesExcluded);
                }
                else
                {
                    MessageBox.Show("В модели отсутствуют элементы, исключённые из сметных расчётов",
                        Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "NormsSelectExcludedCommand failed");
                MessageBox.Show("Произошла ошибка " + ex.Message,
                    Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Окно с предупреждениями. Можно выделить элементы, не назначить.
        /// </summary>
        [Teigha.Runtime.CommandMethod("5D_SHOW_WARNINGS", Teigha.Runtime.CommandFlags.UsePickSet | Teigha.Runtime.CommandFlags.Redraw)]
        public void NormsWarningsCommand()
        {
            // Same guards as norm assignment, because confirming the window leads to SetNorms.
            if (App.IsRunProcModuleSetNorms() || !CheckValidProduct())
            {
                return;
            }

            // In autonomous mode the module that SetNorms needs is absent, so the command stops
            // before the window opens.
            if (RegistryTools.IsAutonomousMode())
            {
                MessageBox.Show($"Модуль назначения сметных норм не установлен. Команда недоступна!",
                    Constants.ProductName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The warnings window is built from the active document's AcadDocument.
                var model = new WarningsViewModel(Application.DocumentManager.MdiActiveDocument.AcadDocument);
                var result = Application.ShowModalWindow(Application.MainWindow.Handle, model.View, false);
                // Only a confirmed window leads to assignment. Closing it ends the command.
                if (result == true)
                {
                    // The handles picked in the warnings window go to the same SetNorms call used
                    // by the norm-setting command.
                    result = NormsSetter.SetNorms(model.GetSelectedHandles());
                    if (result == false)
                    {
                        MessageBox.Show("Не удалось назначить сметные нормы!", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка " + ex.Message, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Создание данных для окна с фильтром выделения.
        /// </summary>
        public class Data5dCollection
        {
            /// <summary>
            /// Full element list behind the dictionaries. It is set only by CreateCollection.
            /// </summary>
            private List<Data5D> _allData;

            public bool Any()
            {
                // False when the list is null or empty, so this never throws for a missing list.
                return _allData?.Any() ?? false;
            }

            /// <summary>
            /// Maps each category to the handles of its elements. Each value is a deferred Select
            /// over the group, not a stored list.
            /// </summary>
            public Dictionary<string, IEnumerable<string>> CategoryDict { get; private set; } =
                new Dictionary<string, IEnumerable<string>>();

            /// <summary>
            /// Two levels: category, then type name within that category, then handles. A type name
            /// found in two categories appears under each of them.
            /// </summary>
            public Dictionary<string, Dictionary<string, IEnumerable<string>>> TypeNamesDict { get; private set; } =
                new Dictionary<string, Dictionary<string, IEnumerable<string>>>();

            /// <summary>
            /// Handles grouped by level. Each key is one distinct Level value.
            /// </summary>
            public Dictionary<string, IEnumerable<string>> LevelDict { get; private set; } =
                new Dictionary<string, IEnumerable<string>>();

            /// <summary>
            /// Handles grouped by their EstimateNo value.
            /// </summary>
            public Dictionary<string, IEnumerable<string>> EstNoDict { get; private set; } =
                new Dictionary<string, IEnumerable<string>>();

            /// <summary>
            /// Handles grouped by ClassificatorParameter value, the field that the classification
            /// command writes.
            /// </summary>
            public Dictionary<string, IEnumerable<string>> ClassifierParamsDict { get; private set; } =
                new Dictionary<string, IEnumerable<string>>();

            /// <summary>
            /// Элементы для фильтров.
            /// </summary>
            private Data5dCollection()
            {
            }

            /// <summary>
            /// Фабричный метод создает коллекцию если есть элементы с 5д-нормами.
            /// </summary>
            public static Data5dCollection CreateCollection(object cadDoc, Gektor.Common.Interfaces.IProgressIndicator progressIndicator)
            {
                // Every path through this method, including success, reaches the finally block, so
                // the progress indicator is always finished.
                try
                {
                    // Reads every element's 5D data, reporting progress. Cancelling through the
                    // indicator is expected to surface as OperationCanceledException.
                    var allData = NormsSelector.GetAllData5d(cadDoc, progressIndicator);
                    // GroupBy is deferred, so this grouping is evaluated once for CategoryDict and
                    // again for TypeNamesDict.
                    var groupedByCategories = allData.GroupBy(d => d.Category);

                    // The private constructor and private setters can be used here because this is
                    // inside the class. Example: A(Wall,T1), B(Wall,T2) and C(Slab,T1) give
                    // categories Wall:[A,B] and Slab:[C], and types Wall:{T1:[A],T2:[B]} and
                    // Slab:{T1:[C]}.
                    return new Data5dCollection()
                    {
                        _allData = allData,
                        CategoryDict = groupedByCategories.ToDictionary(g => g.Key, 
                            g => g.Select(ge => ge.Handle)),
                        TypeNamesDict = groupedByCategories.ToDictionary(g => g.Key, 
                            g=> g.GroupBy(gr => gr.TypeName).ToDictionary(gt=> gt.Key, gt=> gt.Select( ge=> ge.Handle))),
                        LevelDict = allData.GroupBy(d => d.Level).ToDictionary(g => g.Key, g => g.Select(ge => ge.Handle)),
                        EstNoDict = allData.GroupBy(d => d.EstimateNo).ToDictionary(g => g.Key, g => g.Select(ge => ge.Handle)),
                        ClassifierParamsDict = allData.GroupBy(d => d.ClassificatorParameter).ToDictionary(g => g.Key, g => g.Select(ge => ge.Handle)),
                    };
                }
                catch (OperationCanceledException)
                {
                    // Ничего не делаем
                }
                catch (Exception ex)
                {
                    // Any other failure is shown here, and null is returned. A null Category,
                    // Level or other key also ends up here, because ToDictionary rejects null
                    // keys.
                    System.Windows.MessageBox.Show("Произошла ошибка при сборе данных модели:\n " + ex.Message, Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                finally
                {
                    // The null-conditional call allows a null indicator.
                    progressIndicator?.Finish();
                }
                
                // Reached only after cancellation or an error. The command treats null as "stop
                // without further messages".
                return null;
            }
        }
    }
}
