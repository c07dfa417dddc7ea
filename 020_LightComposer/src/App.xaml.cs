/*
 * Starts the application: parses the command line into static parameters and applies any folder
 * overrides. It then creates the folders, starts logging and opens the main window. Logging is
 * flushed on exit.
 */
using System.Windows;
using CommandLine;
using LightComposer.Logging;
using Serilog;

namespace LightComposer
{
    public partial class App : Application
    {
        /// <summary>
        /// The raw arguments are kept so that a restart can pass them on unchanged.
        /// </summary>
        public static string[] Args = new string[0];

        public static CommandLineParameters CommandLineParams { get; set; } = new CommandLineParameters();

        /// <summary>
        /// Reads the command line, creates the application folders and the log, then shows the
        /// main window, which scans for the configured devices.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Args = e.Args;
            // Unknown arguments are ignored, and WithParsed runs only on success, so a failed
            // parse leaves the default parameters in place.
            new Parser(settings => settings.IgnoreUnknownArguments = true)
                .ParseArguments<CommandLineParameters>(e.Args)
                .WithParsed(parameters => CommandLineParams = parameters);

            // A blank or missing value leaves the built-in folder unchanged.
            if (!string.IsNullOrWhiteSpace(CommandLineParams.ConfigurationFolder))
            {
                Globals.ConfigurationFolder = CommandLineParams.ConfigurationFolder;
            }

            if (!string.IsNullOrWhiteSpace(CommandLineParams.SelfHostedServersFolder))
            {
                Globals.SelfHostedServersFolder = CommandLineParams.SelfHostedServersFolder;
            }

            // This object is created only for the effect of its constructor. It runs after the
            // folder overrides and before logging starts.
            new ApplicationFolders();
            SerilogHelper.SetupSerilog();
            Log.Information("LightComposer started");

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("LightComposer closed");
            // Pending log events are written out before the process ends.
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
