/*
 * The application's main window and its dialog and restart services. It creates the main view
 * model and watches it for a change of the single device. It then rebuilds the tools menu on the
 * UI thread. It confirms actions with Yes/No dialogs, unless running with a mock UI. It restarts
 * by closing itself, which disposes the view model, and then starting a new process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LightComposer.misc;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Serilog;

namespace LightComposer
{
    public partial class MainWindow : MetroWindow, IMainWindowServices, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public MainWindow()
        {
            InitializeComponent();
            MainViewModel = new MainViewModel(this, Log.Logger);
            // The handler is attached before DataContext is set, so no SingleDevice change is
            // missed once bindings are active.
            MainViewModel.PropertyChanged += MainViewModel_PropertyChanged;
            DataContext = MainViewModel;
        }

        public MainViewModel MainViewModel { get; }

        private ToolsMenuViewModel _toolsMenu;

        /// <summary>
        /// Made once a device is there, since every tool works on it.
        /// </summary>
        public ToolsMenuViewModel ToolsMenu
        {
            get => _toolsMenu;
            private set
            {
                if (Equals(_toolsMenu, value)) return;
                _toolsMenu = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolsMenu)));
            }
        }

        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of SingleDevice rebuilds the menu.
            if (e.PropertyName != nameof(MainViewModel.SingleDevice)) return;
            // The event may be raised off the UI thread, so the menu is built and assigned on the
            // dispatcher.
            Dispatcher.Invoke(() =>
            {
                ToolsMenu = MainViewModel.SingleDevice == null ? null : new ToolsMenuViewModel(this, MainViewModel.SingleDevice);
            });
        }

        /// <summary>
        /// Adds an element, such as a popup, to the main window's visual tree so that it takes the
        /// window's resources.
        /// </summary>
        public static void _AddVisualChild(UIElement element)
        {
            // This does nothing when there is no application or its main window is not this type.
            if (Application.Current?.MainWindow is MainWindow window)
            {
                window.AddVisualChild(element);
            }
        }

        public async Task<bool> Confirm(string message, string caption = "Confirm")
        {
            // With a mock UI, every confirmation is answered Yes without showing anything.
            if (App.CommandLineParams.MockUI)
            {
                Trace.WriteLine($"IDialogService.Confirm {caption} & {message}");
                return true;
            }

            var settings = new MetroDialogSettings
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No",
                AnimateHide = false,
                AnimateShow = false,
                DefaultButtonFocus = MessageDialogResult.Negative,
            };
            // The dialog is started on the UI thread and its task is awaited; only Yes returns
            // true, and No is focused by default.
            var result = await Dispatcher.Invoke(() => this.ShowMessageAsync(caption, message, MessageDialogStyle.AffirmativeAndNegative, settings));
            return result == MessageDialogResult.Affirmative;
        }

        /// <summary>
        /// Starts a new instance with the same arguments and closes this one, which disposes the
        /// device first.
        /// </summary>
        public void RestartApplication()
        {
            var executable = Process.GetCurrentProcess().MainModule.FileName;
            // Each argument is wrapped in quotes, so arguments a and b become "a" "b".
            var arguments = string.Join(" ", App.Args.Select(a => "\"" + a + "\""));
            Dispatcher.Invoke(() =>
            {
                // Closing first raises Closing, which disposes the view model and the device
                // before the new instance starts.
                Close();
                Process.Start(executable, arguments);
                Application.Current.Shutdown();
            });
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            MainViewModel.Dispose();
        }
    }
}
