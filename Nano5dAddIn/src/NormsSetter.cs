using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using FenroNia.Norms;
using Gektor.Common.Utils;
using Gektor.Common5d;
using Gektor.Common5d.Norms;
using Gektor.CommonUI.Progress;
using Nano5dAddIn.Views;
using Nano5dAddIn.Windows;
using Serilog;
using Application = HostMgd.ApplicationServices.Application;

namespace Nano5dAddIn
{
    /// <summary>
    /// Norm assignment: the elements go to the estimating program in a 5D document file, and the
    /// norms it writes into that file come back into the drawing.
    /// </summary>
    public static class NormsSetter
    {
        /// <summary>
        /// Writes the elements to the file; a cancelled question for the estimate number is not a
        /// failure.
        /// </summary>
        public static bool ElementsExport(string fileName, List<string> handles)
        {
            return Export(fileName, handles, out _) != false;
        }

        public static bool ElementsImport(string fileName)
        {
            var doc5d = Xml5dInterop.LoadDocument(fileName);
            return doc5d != null && LoadNorms(doc5d);
        }

        /// <summary>
        /// The view mode: the elements are sent to the norm assignment module, which runs while
        /// the view mode panel is shown; the panel's commands select the elements again, load the
        /// norms the module has saved, and leave the mode.
        /// </summary>
        public static bool SetNorms(List<string> handles)
        {
            var fileName = Path.Combine(Path.GetTempPath(), "5D_" + Guid.NewGuid().ToString("N") + ".xml");
            var exported = Export(fileName, handles, out var doc5d);
            if (exported != true)
                return exported != false;

            // A panel still open after its program closed by itself: its view mode ends first.
            if (App.ViewModeWin != null)
                ExitViewMode();
            App.Current5dXmlFilePath = fileName;
            App.DocumentIdModuleSetNorms = doc5d.Id ?? string.Empty;
            App.SelectedIdsModuleSetNorms = handles;
            App.ProcModuleSetNorms = Process.Start(RegistryTools.GetServerPathFromRegistry(), $"\"{fileName}\"");
            App.ViewModeWin = new ViewModeView();
            App.ViewModeWin.Show();
            return true;
        }

        /// <summary>
        /// Loads the norms that the module has saved into the view mode's file.
        /// </summary>
        public static bool SaveViewModeNorms()
        {
            return App.Current5dXmlFilePath != null && ElementsImport(App.Current5dXmlFilePath);
        }

        public static void ExitViewMode()
        {
            // After the panel's own close the command comes when the window is already closed.
            if (App.ViewModeWin?.IsVisible == true)
                App.ViewModeWin.Close();
            try
            {
                if (App.ProcModuleSetNorms?.HasExited == false)
                    App.ProcModuleSetNorms.Kill();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось завершить модуль назначения сметных норм");
            }

            FileUtils.TryDeleteFile(App.Current5dXmlFilePath);
            App.ViewModeWin = null;
            App.ProcModuleSetNorms = null;
            App.Current5dXmlFilePath = null;
            App.DocumentIdModuleSetNorms = string.Empty;
            App.SelectedIdsModuleSetNorms = new List<string>();
        }

        /// <summary>
        /// Null when the user cancels; doc5d is the document written.
        /// </summary>
        private static bool? Export(string fileName, List<string> handles, out Document doc5d)
        {
            doc5d = null;
            var estimateNoDialog = new EstimateNoDialog();
            if (Application.ShowModalWindow(Application.MainWindow.Handle, estimateNoDialog, false) != true)
                return null;

            var cadDoc = Application.DocumentManager.MdiActiveDocument.AcadDocument;
            Document collected = null;
            var progressDialog = new ProgressDialog { Title = Constants.ProductName, CurrentProcess = "Сбор элементов модели" };
            progressDialog.ContentRendered += (sender, e) =>
            {
                collected = NormsCollector.CollectNorms(cadDoc, handles, estimateNoDialog.EstimateNo, progressDialog);
                progressDialog.Finish();
            };
            Application.ShowModalWindow(Application.MainWindow.Handle, progressDialog, false);

            doc5d = collected;
            return doc5d != null && Xml5dInterop.SaveDocument(fileName, doc5d);
        }

        /// <summary>
        /// The database events are held off while the norms are written, so the writes are not
        /// taken for the user's edits.
        /// </summary>
        private static bool LoadNorms(Document doc5d)
        {
            var cadDoc = Application.DocumentManager.MdiActiveDocument.AcadDocument;
            bool? result = null;
            var progressDialog = new ProgressDialog
            {
                Title = Constants.ProductName,
                CurrentProcess = "Загрузка сметных норм",
                MaxValue = doc5d.Elements.Count
            };
            progressDialog.ContentRendered += (sender, e) =>
            {
                App.Instance.EventsSuspended = true;
                try
                {
                    result = NormsLoader.LoadNorms(cadDoc, doc5d, progressDialog);
                }
                finally
                {
                    App.LastNormsWriteTimeStamp = DateTime.Now;
                    App.Instance.EventsSuspended = false;
                    progressDialog.Finish();
                }
            };
            Application.ShowModalWindow(Application.MainWindow.Handle, progressDialog, false);

            return result == true;
        }
    }
}
