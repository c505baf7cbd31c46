/*
 * Hosts the add-in's load and unload hooks and the shared state that its commands consult.
 * Initialize sets up logging and the static instance, and logs unhandled exceptions. When a
 * product name is found, it also hooks the append, modify and erase events of each drawing
 * database. Those handlers pass the changed object's handle to NormsCollector, unless events are
 * suspended or less than a second has passed since the last norms write. The static process and
 * selection properties track the external norms module, and IsRunProcModuleSetNorms blocks
 * commands while that module's viewing mode is running.
 */
using Gektor.Common.Logging;
using FenroNia.Norms;
using FenroNia.NanoVersionUtils;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace Nano5dAddIn
{
	public sealed class App : Teigha.Runtime.IExtensionApplication
	{        
		/// <summary>
		/// Assigned only in Initialize, so Instance is null until the host has loaded the add-in.
		/// </summary>
		private static App _app;
		private string _productName;

		public static App Instance => _app;

		public static Views.ViewModeView ViewModeWin {get; set;} = null;

		public static Process ProcModuleSetNorms { get; set; } = null;

		public static ICollection<string> SelectedIdsModuleSetNorms { get;set; } = new List<string>();

		public static ICollection<string> ActiveSelectionInViewMode { get; set; } = new List<string>();

		/// <summary>
		/// True only while the process object exists and has not exited. Unlike
		/// IsRunProcModuleSetNorms, it neither clears the reference nor shows a message.
		/// </summary>
		public static bool InViewMode => ProcModuleSetNorms != null && !ProcModuleSetNorms.HasExited;

		// если ProcModuleSetNorms != null -  модуль нанесения норм работает
		public static bool IsRunProcModuleSetNorms()
		{
			if (ProcModuleSetNorms != null)
			{				
				if (!ProcModuleSetNorms.HasExited)
				{
					Log.Information("Попытка запуска команды из режима просмотра.");
					System.Windows.MessageBox.Show("Активизирован режим просмотра 5D Смета. Запуск команд невозможен", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
					// Returning true tells the calling command to stop, after the user has already
					// been told why.
					return true;
				}
				else
				{
					// An exited process is dropped, so later calls and InViewMode see null and
					// commands can run again.
					ProcModuleSetNorms = null;
				}
			}

			return false;
		}

		/// <summary>
		/// While this is true, all three database handlers skip forwarding changes to
		/// NormsCollector.
		/// </summary>
		public bool EventsSuspended { get; set; }

		public static string DocumentIdModuleSetNorms { get; set; } = string.Empty;
		
		public static string Current5dXmlFilePath {get; set; }

		public static DateTime LastNormsWriteTimeStamp { get; set; }

		/// <summary>
		/// Before Initialize, _productName is null, so this stays false. An empty name from
		/// ProductUtils also keeps the database hooks from being installed.
		/// </summary>
		public bool SupportedProduct => !string.IsNullOrEmpty(_productName);

		public void Initialize()
		{
			LogManager.SetUpLogger("5D_Смета");

			_app = this;

			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			_productName = ProductUtils.GetProductName();

			if (SupportedProduct)
			{
				// A document that is already open when the add-in loads raises no DocumentCreated,
				// so its database is subscribed directly here.
				if (HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument != null)
				{					
					SubscribeDbEvents(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database);
				}

				HostMgd.ApplicationServices.Application.DocumentManager.DocumentCreated += (sender, e) =>
				{
					SubscribeDbEvents(e.Document.Database);
				};

				// Handlers are removed before the document goes away, so no events arrive from a
				// database that is being destroyed.
				HostMgd.ApplicationServices.Application.DocumentManager.DocumentToBeDestroyed += (sender, e) =>
				{
					UnsubscribeDbEvents(e.Document.Database);
				};    
			}
		}

		public void Terminate()
		{
			AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;            
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Error(e.ExceptionObject as Exception, "Необработанная ошибка");
		}

		private void SubscribeDbEvents(Teigha.DatabaseServices.Database db)
		{
			db.ObjectAppended += OnObjectAppended;
			db.ObjectModified += OnObjectModified;
			db.ObjectErased += OnObjectErased;
		}

		private void UnsubscribeDbEvents(Teigha.DatabaseServices.Database db)
		{
			db.ObjectAppended -= OnObjectAppended;
			db.ObjectModified -= OnObjectModified;
			db.ObjectErased -= OnObjectErased;
		}

		private void OnObjectAppended(object sender, Teigha.DatabaseServices.ObjectEventArgs e)
		{
			if (!EventsSuspended)
			{
				if (CheckDateTime())
					NormsCollector.UpdateNewlyAddedElements(e.DBObject.Database.AcadDatabase, new string[] { e.DBObject.Handle.ToString() });
			}
		}

		private void OnObjectModified(object sender, Teigha.DatabaseServices.ObjectEventArgs e)
		{
			if (!(EventsSuspended))
			{
				if (CheckDateTime())
					NormsCollector.SetUpdatedElements(e.DBObject.Database.AcadDatabase, new string[] { e.DBObject.Handle.ToString() });
			}
		}

		private bool CheckDateTime()
		{
			// The gap must be strictly greater than one second. For example, with the last write
			// at 12:00:00.000, a change at 12:00:00.800 is ignored and one at 12:00:01.200 is
			// forwarded. The default DateTime.MinValue lets every change through until a write
			// time is set.
			return DateTime.Now - LastNormsWriteTimeStamp > TimeSpan.FromSeconds(1);
		}

		private void OnObjectErased(object sender, Teigha.DatabaseServices.ObjectErasedEventArgs e)
		{
			if (!EventsSuspended)
			{
				if (CheckDateTime())
					NormsCollector.UpdateRemovedElements(e.DBObject.Database.AcadDatabase, new string[] { e.DBObject.Handle.ToString() }, e.Erased);
			}
		}
    }
}
