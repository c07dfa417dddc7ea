/*
 * Sets up the WPF application's process-wide services and its shutdown. Application_Startup
 * installs the trace listeners, an unhandled-exception logger and the command-line parameters.
 * OnStartup then starts telemetry and may hand off to a pending update and exit. If it does not
 * exit, it registers an assembly redirect and restores the device view saved by
 * SaveCurrentViewAsLast. OnExit cancels background work, then flushes and disposes telemetry.
 * Marker files in the configuration folder switch off telemetry and updating.
 */
using ApplicationInsightsWeaver;
using CommandLine;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using TraceFilters;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using Parser = CommandLine.Parser;
using Debugger = System.Diagnostics.Debugger;
using Microsoft.ApplicationInsights.TraceListener;
using Environment = System.Environment;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Garlic.UserPreferences;
using Microsoft.ApplicationInsights.Extensibility;
using Utils;
using Color = System.Drawing.Color;
using FileInfo = System.IO.FileInfo;
using Garlic.Telemetry;
using Utils.Telemetry;

namespace Garlic
{
	/// <summary>
	/// Interactionspecific logic for App.xaml
	/// </summary>
	public partial class App: Application
	{
		/// <summary>
		/// Holds the raw startup arguments; set in Application_Startup and passed to the updater in
		/// OnStartup.
		/// </summary>
		public static string[] Args;

		/// <summary>
		/// Cancelled in OnExit, so the telemetry cleanup started in OnStartup with this token can
		/// stop when the app closes.
		/// </summary>
		CancellationTokenSource AppCloseCts { get; } = new CancellationTokenSource();

		/// <summary>
		/// Keeps this default instance when command-line parsing fails.
		/// </summary>
		public static CommandLineParameters CommandLineParams { get; set; } = new CommandLineParameters();

		public void Start()
		{ }

		public void Close()
		{ }

		/// <summary>
		/// Null until SetupTelemetry runs; OnExit and the unhandled-exception handler check for
		/// that.
		/// </summary>
		public static TelemetryClient Telemetry
		{
			get; private set;
		}

		ITelemetryChannel TelemetryChannel
		{
			get;
			set;
		}

		TelemetryInitializer TelemetrySetup
		{
			get; set;
		}

		void SetupTelemetry()
		{
			TelemetrySetup = new Garlic.Telemetry.TelemetrySetup();
			TelemetryChannel = TelemetrySetup.SetupTelemetryForRelease();

			Telemetry = new TelemetryClient();

			// The mere presence of a DoNotTrack file in the configuration folder switches off the
			// active configuration; its contents are not read.
			TelemetryConfiguration.Active.DisableTelemetry = System.IO.File.Exists(Path.Combine(GlobalStuff.ConfigurationFolder, "DoNotTrack"));
		}

		protected override void OnExit(ExitEventArgs e)
		{
			AppCloseCts?.Cancel();

			if (Telemetry != null)
			{
				Close();
				// Records minutes since process start, both times in UTC; a process started 90
				// seconds earlier reports 1.5.
				Telemetry.TrackMetric("AppRuntime", (DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime()).TotalMinutes);
				// Flushing happens before the channel and configuration are disposed further down.
				Telemetry.Flush();
			}

			Logger.Client.Flush();
			TelemetryChannel?.Dispose();
			TelemetryConfiguration.Active.Dispose();

		}

		protected override void OnStartup(StartupEventArgs e)
		{
			// base.OnStartup raises the Startup event; Args, read by the updater below, is
			// assigned only in Application_Startup.
			base.OnStartup(e);

			SetupTelemetry();

			Start();    //samo trigeriram postsharpov logger da se setupa
			var autoUpdate = new autoUpdater.autoUpdaterAttached(Args);
			var doNotUpdate
				= System.IO.File.Exists(Path.Combine(GlobalStuff.ConfigurationFolder, "DoNotUpdate"));
			// A ready update wins unless a DoNotUpdate file exists; the app then launches the
			// updater and exits with code 0 before any view is restored.
			if (autoUpdate.isUpdateReady && !doNotUpdate)
			{
				autoUpdate.launchLocalUpdate();
				Shutdown(0);
				return;
			}

			// Registered before the saved view is restored, so any assembly load during restoring
			// already goes through the redirect.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			RestoreLastTimeView();

			TelemetrySetup.DeleteOldTelemetryDataIfOverSize(AppCloseCts.Token);
			// From here on, closing the main window ends the application.
			ShutdownMode = ShutdownMode.OnMainWindowClose;
		}

		/// <summary>
		/// Writes the state as indented JSON through an atomic write to the file
		/// RestoreLastTimeView reads on the next start.
		/// </summary>
		public static void SaveCurrentViewAsLast()
		{
			var devicesSettingsNow = LastOpenDevices.GetCurrentApplicationState();
			var res = JsonConvert.SerializeObject(devicesSettingsNow, Formatting.Indented);
			FileSystemHelpers.AtomicWriteAllText(GlobalStuff.LastRunStateFile, res);
		}

		void RestoreLastTimeView()
		{
			Trace.WriteLine(GlobalStuff.Default.AccessLevel);
			// No saved state yet, for example on a first run: start from the default empty state.
			if (!System.IO.File.Exists(GlobalStuff.LastRunStateFile))
			{
				var defLs =LastOpenDevices.GetDefaultEmptyState();
				defLs.ReCreate();
				return;
			}
			try
			{
				var settNow = LastOpenDevices.DeserializeNoThrow(
					System.IO.File.ReadAllText(GlobalStuff.LastRunStateFile));
				settNow.ReCreate();
			}
			catch (Exception ex)
			{
				// A failed read or ReCreate is logged and the default empty state is used instead,
				// so startup continues.
				Trace.WriteLine("caught exception while restoring LastRunState in application startup.");
				exceptionLogger.logException(ex);
				var defLs =LastOpenDevices.GetDefaultEmptyState();
				defLs.ReCreate();
			}
			finally
			{
				Trace.WriteLine("RestoreLastTimeView done");
			}
		}

		/// <summary>
		/// fixes the assembly resolving error in TopasLib during application startup.
		/// </summary>
		System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			// Only names containing Topas4Lib are redirected, to the WinTopas4 assembly; returning
			// null for others leaves their resolution failing as it would without this handler.
			var shortName = args.Name.Contains("Topas4Lib") ? "WinTopas4" : null;

			if (shortName != null)
				return Assembly.Load(shortName);

			return null;
		}

		void Application_Startup(object sender, StartupEventArgs e)
		{
			var redistPath = System.IO.Path.Combine(
				System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "lib");
			// Points the symbol search path at the lib folder beside the executable.
			Environment.SetEnvironmentVariable("_NT_SYMBOL_PATH", redistPath);

			// Logs the crash and flushes both log clients; Telemetry may still be null if the
			// crash comes before SetupTelemetry.
			AppDomain.CurrentDomain.UnhandledException += (sender2, eventArgs) =>
																										{
																											var ex = (Exception)eventArgs.ExceptionObject;
																											Trace.WriteLine("UnhandledException caught:");
																											exceptionLogger.logException(ex);
																											Logger.Client.Flush();
																											if (App.Telemetry != null)
																											{
																												Telemetry.Flush();
																											}
																										};
			var path = Process.GetCurrentProcess().MainModule.FileName;
			// The trace log sits beside the executable with the extension tracelog, so app.exe
			// gives app.tracelog.
			path = System.IO.Path.ChangeExtension(path, "tracelog");
			if (System.IO.File.Exists(path))
			{
				try
				{
					var fi = new FileInfo(path);
					// The limit is 104,857,600 bytes; any error while checking or deleting is
					// ignored, so logging setup still proceeds.
					if (fi.Length > 100 * 1024 * 1024) //dev- delete log file if it gets over 100MB
						System.IO.File.Delete(path);
				}
				catch (Exception)
				{
				}
			}

			var listener = new FilteredTextTraceListener(path, "localfile")
			{
				Filter = new SimpleMessageFilter()
			};

			Trace.Listeners.Add(listener);
			// Every trace line goes both to the filtered local file and to Application Insights.
			Trace.Listeners.Add(new ApplicationInsightsTraceListener());


			// Each write is flushed at once, so the log holds everything written up to a crash.
			Trace.AutoFlush = true;

			Trace.WriteLine("\n\n\n\n");
			Args = e.Args;
			Trace.WriteLine("application arguments:");
			foreach (var arg in Args)
			{
				Trace.WriteLine(arg);
			}
			Trace.WriteLine("application arguments END. Application start time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			var fileLocalPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
			var tVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileLocalPath).FileVersion;
			Trace.WriteLine(fileLocalPath + "\tversion: " + tVersion);

			ScichartV6Helpers.LicenseHelper.SetRuntimeLicenseKey();

			// If parsing fails, CommandLineParams keeps its default instance.
			CommandLine.Parser.Default.ParseArguments<CommandLineParameters>(Args).WithParsed<CommandLineParameters>(d => CommandLineParams = d);

		}
	}
}
