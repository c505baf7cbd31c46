/*
 * Registers three host commands that import, remove and show cost indicators stored on drawing
 * elements. Each command first stops if the norms viewing process is running or the product is
 * unsupported. It then runs its work inside a modal progress dialog's ContentRendered handler,
 * which starts the work once the dialog is shown, and reads the captured result after the modal
 * call returns. The implementation helpers catch cancellation and errors and finish the progress
 * indicator on every path. They signal outcomes through null, false or empty results, which the
 * commands turn into messages. The show command sums numeric costs per display name and collects
 * the distinct text values.
 */
using System.Windows;
using System;
using Gektor.Common.Interfaces;
using System.Collections.Generic;
using Gektor.Common5d.Costs.ErrorHandling;
using Gektor.Common5d.Costs;
using System.Linq;
using System.Globalization;
using Microsoft.Win32;
using Serilog;
using Nano5dAddIn.Utils;
using Nano5dAddIn.Views;

namespace Nano5dAddIn
{
	public class CostCommands
	{
		[Teigha.Runtime.CommandMethod("5D_COSTS_IMPORT")]
		public void CostsImportCommand()
		{
			// IsRunProcModuleSetNorms shows its own message, so this command returns silently.
			if (App.IsRunProcModuleSetNorms() || !NormCommands.CheckValidProduct())
				return;

			var openFileDialog = new OpenFileDialog()
			{
				Filter = "Файлы сметных показателей (*.xml)|*.xml"
			};

			bool? result = openFileDialog.ShowDialog();

			if (result != true)
				return;

			// A null result means the file could not be read as cost indicators.
			var constructions = Gektor.Common5d.Xml5dInterop.LoadCosts(openFileDialog.FileName);

			if (constructions == null)
			{
				MessageBox.Show("Ошибка при чтении сметных показателей из файла!", Constants.ProductName);
				return;
			}

			var cadDoc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.AcadDocument;

			// Null means the user closed the mode selection window without confirming, so the
			// import is abandoned.
			CostsUpdateMode? updateMode = GetCostsUpdateMode(cadDoc);

			if (updateMode == null)
				return;

			var pbWin = new Gektor.CommonUI.Progress.ProgressDialog
			{
				Title = Constants.ProductName,
				CurrentProcess = "Чтение файла сметных показателей"
			};

			// Written by the lambda during the modal call. It stays null after a cancelled or
			// failed import, and HandleImportCostsResult then does nothing.
			CostErrorDetails res = null;
			pbWin.ContentRendered += (sender, e) =>
			{
				res = CostsImportImplementation(cadDoc, constructions, updateMode.Value, pbWin);
			};

			HostMgd.ApplicationServices.Application.ShowModalWindow(HostMgd.ApplicationServices.Application.MainWindow.Handle, pbWin, false);

			HandleImportCostsResult(res);
		}

		private CostsUpdateMode? GetCostsUpdateMode(object cadDoc)
		{
			CostsUpdateMode? updateMode = null;

			// The user is asked how to merge only when the model already holds costs. Otherwise
			// Replace is used without asking.
			if (FenroNia.Costs.CostsImporter.HasCosts(cadDoc))
			{
				var swDlg = new UpdateCostsSelectionView();

				// Any result other than true, such as cancel or closing the window, aborts the
				// import.
				if (HostMgd.ApplicationServices.Application.ShowModalWindow(HostMgd.ApplicationServices.Application.MainWindow.Handle, swDlg, false) != true)
					return null;

				updateMode = swDlg.SelectedUpdateMode;
			}
			else
			{
				updateMode = CostsUpdateMode.Replace;
			}

			return updateMode;
		}

		private static CostErrorDetails CostsImportImplementation
			(object cadDoc,
			Constructions constructions,
			CostsUpdateMode updateMode,
			IProgressIndicator progressIndicator)
		{
			try
			{
				return FenroNia.Costs.CostsImporter.ImportCosts(cadDoc, constructions, updateMode, progressIndicator);
			}
			catch (OperationCanceledException)
			{
				// A cancelled import returns null, so no message follows.
				return null;
			}
			catch (Exception ex)
			{
				progressIndicator?.Finish();
				// The error is reported here, and the null return keeps HandleImportCostsResult
				// silent.
				MessageBox.Show($"Ошибка при импорте данных из 5D XML: {ex.Message}", Constants.ProductName);
				return null;
			}
			finally
			{
				// Runs on success, cancellation and failure alike, so the progress indicator is
				// always finished.
				progressIndicator.Finish();
			}
		}

		private static void HandleImportCostsResult
			(CostErrorDetails errorDetails)
		{
			if (errorDetails == null)
				return;

			// This is checked before HasErrors, so when nothing matched, only this error is shown
			// and no warning report follows.
			if (errorDetails.NoCostsApplied)
			{
				MessageBox.Show($"Не удалось загрузить сметные показатели!\nНе найдено соответствий элементов в текущем документе",
					Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (errorDetails.HasErrors)
			{
				var sb = errorDetails.ErrorReport();

				// The report text is shown in the message, and on OK the same text is copied to
				// the clipboard as Unicode text.
				if (MessageBox.Show($"Скопировать отчёт в буфер обмена?\n\nСметные показатели загружены с предупреждениями: {sb}",
					Constants.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
					System.Windows.Clipboard.SetData(DataFormats.UnicodeText, sb);
			}
		}

		/// <summary>
		/// UsePickSet lets the command read the selection made before it was started.
		/// </summary>
		[Teigha.Runtime.CommandMethod("5D_COSTS_REMOVE", Teigha.Runtime.CommandFlags.UsePickSet)]
		public void CostsRemoveCommand()
		{
			if (App.IsRunProcModuleSetNorms() || !NormCommands.CheckValidProduct())
				return;

			var cadDoc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.AcadDocument;

			if (!FenroNia.Costs.CostsImporter.HasCosts(cadDoc))
			{
				MessageBox.Show("В модели не найдены элементы со сметными показателями!", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// An empty selection means the whole model is processed, as chosen in
			// CostsRemoveImplementation.
			var selectedObjectHandles = SelectionUtils.GetCurrentSelectionHandles();

			var pbWin = new Gektor.CommonUI.Progress.ProgressDialog
			{
				Title = Constants.ProductName,
				CurrentProcess = "Удаление сметных показателей"
			};

			// Three states: null shows an error, true shows success, and false (cancellation or a
			// false result from the delete call) shows nothing.
			bool? res = null;
			pbWin.ContentRendered += (sender, e) =>
			{
				res = CostsRemoveImplementation(cadDoc, selectedObjectHandles, pbWin);
			};

			HostMgd.ApplicationServices.Application.ShowModalWindow(HostMgd.ApplicationServices.Application.MainWindow.Handle, pbWin, false);

			if (res == null)
			{
				MessageBox.Show($"Ошибка при удалении сметных показателей!");
			}

			if (res == true)
			{
				MessageBox.Show($"Сметные показатели успешно удалены!");
			}

		}

		private static bool? CostsRemoveImplementation(object cadDoc, List<string> selectedHandles, IProgressIndicator progressIndicator)
		{
			bool result = false;
			try
			{
				// With a selection, only the selected handles are cleared. Otherwise every cost in
				// the document is deleted.
				result = selectedHandles.Any() ?
					FenroNia.Costs.CostsImporter.DeleteCosts(cadDoc, selectedHandles, progressIndicator) :
					FenroNia.Costs.CostsImporter.DeleteAllCosts(cadDoc, progressIndicator);
			}
			catch (OperationCanceledException)
			{
				return false;
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				progressIndicator.Finish();
			}

			return result;
		}

		[Teigha.Runtime.CommandMethod("5D_COSTS_SHOW", Teigha.Runtime.CommandFlags.UsePickSet)]
		public void CostsShowCommand()
		{
			if (App.IsRunProcModuleSetNorms() || !NormCommands.CheckValidProduct())
				return;

			var cadDoc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.AcadDocument;

			if (!FenroNia.Costs.CostsImporter.HasCosts(cadDoc))
			{
				MessageBox.Show("В модели не найдены элементы со сметными показателями!", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			var selectedObjectHandles = SelectionUtils.GetCurrentSelectionHandles();

			var pbWin = new Gektor.CommonUI.Progress.ProgressDialog
			{
				Title = Constants.ProductName,
				CurrentProcess = "Получение сметных показателей из модели..."
			};

			// Null means an error was logged. A cancelled run returns an empty dictionary, so it
			// ends with the "no costs" warning.
			Dictionary<string, CostInfoCounter<string>> costsSummary = null;
			pbWin.ContentRendered += (sender, e) =>
			{
				costsSummary = CollectCostInfo(cadDoc, selectedObjectHandles, pbWin);
			};

			HostMgd.ApplicationServices.Application.ShowModalWindow(HostMgd.ApplicationServices.Application.MainWindow.Handle, pbWin, false);

			if (costsSummary == null)
			{
				MessageBox.Show("Ошибка при получении сметных показателей из модели", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (!costsSummary.Any())
			{
				MessageBox.Show("Выбранные элементы не содержат сметных показателей", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			var win = new ShowCostsView(costsSummary);
			HostMgd.ApplicationServices.Application.ShowModalWindow(HostMgd.ApplicationServices.Application.MainWindow.Handle, win, false);
		}
		private Dictionary<string, CostInfoCounter<string>> CollectCostInfo(object cadDoc, List<string> selectedHandles, IProgressIndicator progressIndicator)
		{
			try
			{
				// Each element's list of costs is flattened into one sequence before grouping.
				var costs = (selectedHandles.Any() ?
					FenroNia.Costs.CostsImporter.GetCosts(cadDoc, selectedHandles) :
					FenroNia.Costs.CostsImporter.GetAllCosts(cadDoc))
					.SelectMany(c => c.Costs);

				return RetrieveCostsInfo(costs, progressIndicator);
			}
			catch (OperationCanceledException)
			{
				return new Dictionary<string, CostInfoCounter<string>>();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Ошибка получения сметных показателей");
				return null;
			}
			finally
			{
				progressIndicator.Finish();
			}
		}

		private Dictionary<string, CostInfoCounter<string>> RetrieveCostsInfo(IEnumerable<Cost> costs, IProgressIndicator progress)
		{

			var numericCosts = costs.Where(c => c.Type == CostType.Number);
			var textCosts = costs.Where(c => c.Type == CostType.Text);

			progress.CurrentProcess = "Получение сметных показателей из модели...";
			// The maximum is the count of all costs, and each Number or Text cost advances the
			// progress by one across the two retrieve calls.
			progress.MaxValue = costs.Count();

			var numericCostsCollection = RetrieveNumericCosts(numericCosts, progress);

			var textCostsCollection = RetrieveTextCosts(textCosts, progress);

			progress.CurrentProcess = "Суммирование сметных показателей...";

			NumberFormatInfo nfi = new NumberFormatInfo
			{
				NumberGroupSeparator = " ",
				NumberDecimalSeparator = ","
			};

			// For example, 1234567.891 is formatted as "1 234 567,89": groups are split by a
			// space, the decimal separator is a comma, and the value is rounded to two places.
			var result = numericCostsCollection.ToDictionary(kv => kv.Key, kv => new CostInfoCounter<string>(kv.Value.Value.ToString("#,0.00", nfi), kv.Value.Count));

			foreach (var kv in textCostsCollection)
			{
				// Add throws if a display name has already come from the numeric costs.
				// CollectCostInfo catches that, logs it, and returns null. Distinct text values
				// are joined by spaces, in the set's enumeration order.
				result.Add(kv.Key, new CostInfoCounter<string>(string.Join(" ", kv.Value.Value), kv.Value.Count));
			}

			return result;
		}

		private static Dictionary<string, CostInfoCounter<HashSet<string>>> RetrieveTextCosts(IEnumerable<Cost> textCosts, IProgressIndicator progress)
		{
			var result = new Dictionary<string, CostInfoCounter<HashSet<string>>>();

			foreach (var cost in textCosts)
			{
				// Costs are grouped by DisplayName. Count includes every cost, while the set keeps
				// each value once, so "A", "B", "A" gives a count of 3 with values {A, B}.
				if (result.ContainsKey(cost.DisplayName))
				{
					result[cost.DisplayName].Value.Add(cost.Value);
					result[cost.DisplayName].Count++;
				}
				else
				{
					result[cost.DisplayName] = new CostInfoCounter<HashSet<string>>(new HashSet<string>() { cost.Value }, 1);
				}

				progress.UpdateProgress();
			}

			return result;
		}

		private Dictionary<string, CostInfoCounter<double>> RetrieveNumericCosts(IEnumerable<Cost> numericCosts, IProgressIndicator progress)
		{
			var result = new Dictionary<string, CostInfoCounter<double>>();

			foreach (Cost cost in numericCosts)
			{
				var val = cost.GetDoubleValue();

				if (result.ContainsKey(cost.DisplayName))
				{
					// Values with the same display name are summed. For example, 10.5 and 4.5
					// under one name give 15 with a count of 2.
					result[cost.DisplayName].Value += val;
					result[cost.DisplayName].Count++;
				}
				else
				{
					result[cost.DisplayName] = new CostInfoCounter<double>(val, 1);
				}

				progress.UpdateProgress();
			}

			return result;
		}


	}
}
