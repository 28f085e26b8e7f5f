/*
 * Starts the desktop application. The static constructor records the assembly version, public key
 * token and location. Main then allows one instance per exe folder, requires a workspace, sets up
 * the memory log and an optional log file, applies connector settings and runs the WPF main
 * window. Shutdown undoes this on exit or at session end. An unhandled exception shows a shortened
 * report, sends the full report and kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TaldaNix.AppService;
using TaldaNix.Connector.Manager;
using TaldaNix.Data;
using TaldaNix.Log;
using TaldaNix.Types;
using TaldaNix.Windows.Main;

namespace TaldaNix
{
static class Program
	{
		/// <summary>
		/// Application name.
		/// </summary>
		public const string Name = "TaldaNix";

		/// <summary>
		/// Longest part of a crash report shown in the message box; the full text is still sent.
		/// </summary>
		const int exceptionMsgMaxLen = 720;

		public static readonly Version Version;
		public static readonly string FullName;
		public static readonly long Token;
		public static readonly string ExeFile;
		public static readonly string ExeFolder;

		static SingleInstance singleInstance;
		static LogSaver logSaver;
		static MainWindow mainWindow;

		public static MemLog Log { get; private set; }

		static Program()
			{
			Assembly asm = Assembly.GetExecutingAssembly();
			AssemblyName name = Assembly.GetExecutingAssembly().GetName();

			Version = name.Version;
			FullName = "TaldaNix " + Version.ToString (2);

			// Folds the key token bytes big-endian into one long, so bytes 01 02 give 0x0102; with
			// an empty token Token stays 0.
			byte[] t = name.GetPublicKeyToken();
			foreach (byte b in t)
				Token = (Token << 8) | b;

			ExeFile = asm.Location;
			ExeFolder = Path.GetDirectoryName (ExeFile);
			}

		[STAThread]
		static void Main (string[] args)
			{
			AppDomain.CurrentDomain.UnhandledException += UnhandledException;

			singleInstance = new SingleInstance();
			// The instance name includes the exe folder with backslashes turned into colons, for
			// example "C:\Apps\X" gives "TaldaNixC::Apps:X", so copies in different folders can
			// run side by side. AnotherRunning quits silently, while the other conflicts explain
			// why.
			switch (singleInstance.TryOccupy (Name + ExeFolder.Replace ('\\', ':')))
				{
				case OccupyResult.AnotherRunning:
					return;

				case OccupyResult.AnotherExiting:
					ShowMessage ("Другой запущенный экземпляр приложения выполняет\n" +
						"процедуры, необходимые для корректного завершения.\n" +
						"Пожалуйста, дождитесь их окончания.", MessageBoxImage.Error);
					return;

				case OccupyResult.AnotherUnknown:
					ShowMessage ("Обнаружен другой экземпляр приложения, который находится в\n" +
						"неизвестном состоянии. Для запуска необходимо завершить его.",
						MessageBoxImage.Error);
					return;
				}

			// Without a workspace the application quits before any log or window is created.
			if (Env.Workspace == null)
				return;

			Log = new MemLog ("TaldaNix " + Version.ToString(3) + ", ID " + Env.UserId,
				Env.Workspace.WorkLogDepth);

			// A log file is written only when LogFilesTtl is zero or more; if it cannot be opened,
			// the error goes to the memory log and startup continues.
			if (Env.Workspace.LogFilesTtl >= 0)
				{
				try
					{
					logSaver = new LogSaver (Log);
					}
				catch (Exception e)
					{
					Log.Put ("Ошибка открытия файла протокола работы: " + e.Message);
					}
				}

			TimeSpan tzo = TimeZoneInfo.Local.GetUtcOffset (DateTime.UtcNow);
			// The custom TimeSpan format prints no sign, so the sign is added here; an offset of
			// -3 hours logs "UTC-03:00".
			string tzos = tzo >= TimeSpan.Zero ? "+" : "-";
			Log.Put ("Time zone UTC" + tzos + tzo.ToString ("hh':'mm"));

			// See https://docs.microsoft.com/en-us/windows/win32/direct3darticles/
			// dx9-graphics-limits-windowsvista
			Log.Put ("RenderCapability.Tier = " + (RenderCapability.Tier >> 16));

			DataQueue.AttachToRefresher();
			ConnectorManager.ApplySettings (Env.Workspace.Settings.Connectors);
			// Connector settings live in the connector manager while the program runs; Shutdown
			// writes the current ones back before the workspace closes.
			Env.Workspace.Settings.Connectors = null;

			Application app = new Application();
			app.Exit += Shutdown;
			app.SessionEnding += Shutdown;
			app.DispatcherUnhandledException += DispatcherUnhandledException;
			// Closing the main window ends Run; Exit and SessionEnding both lead to Shutdown.
			app.ShutdownMode = ShutdownMode.OnMainWindowClose;
			singleInstance.Window = mainWindow = new MainWindow();
			app.Run (mainWindow);
			}

		/// <summary>
		/// Both handlers are removed on the first call, so if both events fire, the cleanup runs
		/// only once. The exiting state is set first, so a new launch during cleanup sees
		/// AnotherExiting. The log saver is disposed last.
		/// </summary>
		static void Shutdown (object sender, EventArgs e)
			{
			singleInstance.SetExitingState();

			Application app = sender as Application;
			if (app != null)
				{
				app.Exit -= Shutdown;
				app.SessionEnding -= Shutdown;
				}

			mainWindow.Dispose();

			Env.Workspace.Settings.Connectors = ConnectorManager.GetSettings();
			ConnectorManager.Shutdown();
			Env.CloseWorkspace();

			if (logSaver != null)
				logSaver.Dispose();
			}

		static void DispatcherUnhandledException (object sender,
			DispatcherUnhandledExceptionEventArgs e)
			{
			System.Runtime.InteropServices.COMException ex =
				e.Exception as System.Runtime.InteropServices.COMException;
			// Only a COMException with this one error code is marked handled; any other dispatcher
			// exception stays unhandled.
			if (ex != null && ex.ErrorCode == unchecked((int)0x800401D0))
				{
				e.Handled = true;
				}
			}

		static void UnhandledException (object sender, UnhandledExceptionEventArgs e)
			{
			// The handler removes itself before building the report, so it is not entered again
			// for the same crash.
			AppDomain.CurrentDomain.UnhandledException -= UnhandledException;

			Process p = Process.GetCurrentProcess();
			string msg;
			Exception ex = e.ExceptionObject as Exception;

			// The report text depends on the case: a non-Exception object, a failure in the WPF
			// composition layer, out of memory with memory figures, or an I/O error while
			// compiling the XML serializer. Otherwise it is the plain exception text.
			if (ex == null)
				msg = e.ToString();

			else if (ex.StackTrace != null && ex.StackTrace.Contains ("Media.Composition.DUCE"))
				{
				msg = "Сбой в видеоподсистеме компьютера. Для его предотвращения " +
					"рекомендуется использовать .NET Framework 4.5.2 или более поздней " +
					"версии, а также убедиться, что установлены последние обновления " +
					"видеодрайвера и операционной системы.\n\n" + ex.ToString();
				}

			else if (ex is OutOfMemoryException)
				{
				// Byte counts are divided by 1024 twice with integer division, so 1610612736 bytes
				// show as 1536 Mb.
				MemoryStatus ms = new MemoryStatus();
				msg = "Недостаточно памяти.\n\n" +
					"Процесс:  " + p.WorkingSet64 / 1024 / 1024 + " / " +
						p.VirtualMemorySize64 / 1024 / 1024 + " Mb\n" +
					"Физическая:  " + ms.AvailPhys / 1024 / 1024 + " / " +
						ms.TotalPhys / 1024 / 1024 + " Mb\n" +
					"Виртуальная:  " + ms.AvailVirtual / 1024 / 1024 + " / " +
						ms.TotalVirtual / 1024 / 1024 + " Mb\n\n" +
					ex.ToString();
				}

			else
				{
				msg = ex.ToString();
				if (msg.Contains ("System.IO.__Error.WinIOError") &&
					msg.Contains ("System.Xml.Serialization.Compiler.Compile"))
					{
					msg = "Конфликт с другим программным обеспечением. Убедитесь, что " +
						"антивирусное ПО не вмешивается в работу программы.\n\n" +
						ex.ToString();
					}
				}

			// The message box shows at most 720 characters followed by " ...", while
			// AppServiceRequest gets the whole text; the process is then killed, so nothing runs
			// after the report.
			ShowMessage ("В ходе выполнения программы произошла критическая ошибка. " +
				"Пожалуйста, сообщите следующую информацию разработчику:\n\n" +
				(msg.Length > exceptionMsgMaxLen ? msg.Substring (0, exceptionMsgMaxLen) + " ..."
					: msg), MessageBoxImage.Hand);
			AppServiceRequest.Send (RequestType.Error, msg, null);

			p.Kill();
			}

		public static void ShowMessage (string text, MessageBoxImage icon)
			{
			// Needs no owner window, so it works before the main window exists, and it is titled
			// with FullName.
			MessageBox.Show (text, FullName, MessageBoxButton.OK, icon, MessageBoxResult.OK,
				MessageBoxOptions.ServiceNotification);
			}
		}
	}
