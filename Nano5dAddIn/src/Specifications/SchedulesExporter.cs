/*
 * Turns a list of specifications into CSV files and packs them into one zip archive while a modal
 * progress dialog is shown. ExportSchedules builds the reports and opens the dialog. The dialog's
 * ContentRendered handler runs SaveSpecificationReports, which writes each report into a temporary
 * folder and then calls CreateZipFile. CreateZipFile copies any existing archive to a ".bak" file
 * before replacing it. The result comes back through a captured variable: true when saved, false
 * when saving failed, and null when there was nothing to export, the user cancelled or report
 * building threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using Gektor.Common.Interfaces;
using Gektor.Common.Utils;
using Gektor.CommonUI.Progress;
using HostMgd.ApplicationServices;
using FenroNia.Specifications;
using Serilog;

namespace Nano5dAddIn.Specifications
{
    public class SchedulesExporter
    {
        /// <summary>
        /// The result is null when no reports are produced, when the user cancels, or when report
        /// creation throws. In that last case the error is logged and shown in a message box.
        /// </summary>
        public static bool? ExportSchedules(List<SpecificationInfo> specs, string outputZipFileName)
        {
            // Assigned only inside the ContentRendered handler. It is still null if the dialog
            // never renders or if there are no reports.
            bool? res = null;
            try
            {
                var reports = SpecificationsManager.CreateSpecificationReports(specs);
                if (reports.Any())
                {
                    // MaxValue is one more than the report count: each report advances the bar
                    // once, and the last slot covers the zip step. For example, 3 reports give
                    // MaxValue 4.
                    var progressDialog = new ProgressDialog
                    {
                        Title = Constants.ProductName,
                        MaxValue = reports.Count + 1,
                        CurrentProcess = "Экспорт спецификаций..."
                    };
                    // The save runs once the dialog has been drawn, so the user sees progress and
                    // can cancel. ShowModalWindow blocks until the dialog closes, so res is set
                    // before the method returns.
                    progressDialog.ContentRendered += (sender, e) =>
                    {
                        res = SaveSpecificationReports(reports, outputZipFileName, progressDialog);
                    };
                    HostMgd.ApplicationServices.Application.ShowModalWindow(HostMgd.ApplicationServices.Application.MainWindow.Handle, progressDialog, false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ExportSchedules");
                MessageBox.Show("Произошла ошибка при экспорте спецификаций " + ex.Message, Constants.ProductName);
            }
            return res;
        }

        /// <summary>
        /// Writes each report as a CSV file into a new random temp folder, then zips that folder.
        /// The finally block always closes the progress indicator and deletes the temp folder, on
        /// success, on cancel (null) and on error (false).
        /// </summary>
        private static bool? SaveSpecificationReports(List<SpecificationReport> reports, string outputZipName, IProgressIndicator progressIndicator = null)
        {
            string tmpFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                Directory.CreateDirectory(tmpFolder);
                foreach (SpecificationReport report in reports)
                {
                    // Reports that fail validation, or that convert to empty text, produce no file
                    // but still advance the progress bar.
                    if (SpecificationReportConverter.IsValidSpecificationReport(report))
                    {
                        string text = SpecificationReportConverter.SpecificationReportToCsv(report);
                        if (!string.IsNullOrEmpty(text))
                        {
                            // Files are named after DisplayName and encoded with Windows code page
                            // 1251. Two reports with the same DisplayName write to one path, so
                            // the later report overwrites the earlier one.
                            File.WriteAllText(
                                Path.Combine(tmpFolder, report.DisplayName + ".csv"),
                                text,
                                Encoding.GetEncoding(1251)
                                );
                        }
                    }
                    progressIndicator?.UpdateCurrentValue();
                    // Cancellation is checked after each report, so the report being written when
                    // cancel is pressed is still finished.
                    if (progressIndicator != null && progressIndicator.IsCancelled)
                    {
                        break;
                    }
                }
                if(progressIndicator != null && progressIndicator.IsCancelled)
                {
                    return null;
                }
                if (progressIndicator != null)
                {
                    progressIndicator.UpdateProgress("Сохранение в файл "+ outputZipName + "...");
                }
                CreateZipFile(tmpFolder, outputZipName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SaveSpecificationReports");
                return false;
            }
            finally
            {
                progressIndicator?.Finish();
                FileUtils.TryDeleteDirectory(tmpFolder);
            }
            return true;
        }

        /// <summary>
        /// Entries go at the archive root, because includeBaseDirectory is false. Entry names are
        /// encoded with code page 866. When the target already exists, it is first copied over any
        /// old backup and then deleted. If the delete fails, the IOException thrown here makes the
        /// caller return false.
        /// </summary>
        private static void CreateZipFile(string sourceFolderName, string destinationFileName)
        {
            if (File.Exists(destinationFileName))
            {
                string backupFileName = GetBackupFileName(destinationFileName);
                File.Copy(destinationFileName, backupFileName, true);
                if (!FileUtils.TryDeleteFile(destinationFileName))
                {
                    throw new IOException("Не удалось заменить файл " + destinationFileName + "!\nВозможно файл используется в другой программе.");
                }
            }
            ZipFile.CreateFromDirectory(sourceFolderName, destinationFileName, CompressionLevel.Optimal, false, Encoding.GetEncoding("cp866"));
        }

        /// <summary>
        /// Appends ".bak" to the full file name, so "C:\out\specs.zip" becomes
        /// "C:\out\specs.zip.bak". Blank input returns an empty string.
        /// </summary>
        private static string GetBackupFileName(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return string.Empty;
            }
            string extension = Path.GetExtension(filePath);
            string text = Path.GetFileNameWithoutExtension(filePath) + extension + ".bak";
            return Path.Combine(Path.GetDirectoryName(filePath), text);
        }
    }
}
