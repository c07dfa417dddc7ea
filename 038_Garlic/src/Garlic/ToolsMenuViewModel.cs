/*
 * Backs a tools menu in which each ICommand property marked PostSharpCommand sits beside a method
 * named like the property without its Command suffix. The constructor stores a dialog provider and
 * an owner window, then hands the instance to PostSharpCommandBinder.BindCommands. The methods
 * capture the main window to a file in the temporary folder and switch the access level through a
 * MahApps login dialog. Others open tool windows in SimpleMetroWindow hosts or launch self-hosted
 * servers from a zipped configuration or a named demo. Shared state lives mostly in
 * GlobalStuff.Default, and messages and errors reach the user through IShowDialog.
 */
using PostSharp.Patterns.Xaml;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using Utils;
using System.Windows.Media.Imaging;
using MahApps.Metro;
using Newtonsoft.Json;

namespace Garlic
{
    [DependencyObjectInstanceAspect]
    public class ToolsMenuViewModel : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The null-conditional call makes raising with no subscribers a no-op, and
            // CallerMemberName fills in the calling property's name when none is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Used for every prompt and message here, and passed on to the tool view models created
        /// below so they use the same provider.
        /// </summary>
        private IShowDialog ShowDialogProvider { get; }
        /// <summary>
        /// Owner of the login dialog only; Snap captures MainWindow.Default rather than this
        /// window.
        /// </summary>
        private MainWindow CurrentWindow { get; }

        #region Snap()

        [PostSharpCommand]
        public ICommand SnapCommand { get; private set; }

        void Snap()
        {
            // The rendered bitmap is wrapped as one frame of a BMP encoder before being written
            // out.
            var bitmap = Snap2(MainWindow.Default);
            var encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var tempFile = GlobalStuff.TemporaryFolder;
            // The name carries day, month, year and time to the second, so captures taken in
            // different seconds get different files in GlobalStuff.TemporaryFolder.
            using (var stream = File.Open(Path.Combine(tempFile, $"ScreenCapture-{DateTime.Now.ToString("ddMMyyyy-hhmmss")}.png"), FileMode.OpenOrCreate))
                encoder.Save(stream);
        }
        /// <summary>
        /// https://stackoverflow.com/questions/3476344/silverlight-4-create-screenshot-of-entire-pagescreen-app
        /// </summary>
        /// <param name="frameworkElement"></param>
        /// <returns></returns>
        public RenderTargetBitmap Snap2(FrameworkElement frameworkElement)
        {
            // Descendant bounds give where the drawn content starts inside the element. The bitmap
            // is sized to that offset plus the render size so shifted content still fits. For
            // example, X = 5 and Width = 800.4 give right = 805.4, which rounds to a
            // 805-pixel-wide bitmap; a .5 fraction rounds up.
            var bounds = VisualTreeHelper.GetDescendantBounds(frameworkElement);
            var w = frameworkElement.RenderSize.Width;
            var h = frameworkElement.RenderSize.Height;
            var left = bounds.X;
            var right = left + w;
            var top = bounds.Y;
            var bottom = top + h;
            // At 96 DPI one bitmap pixel equals one device-independent unit, so the pixel size
            // matches the computed layout size.
            var bitmap = new RenderTargetBitmap((int)Math.Round(right, MidpointRounding.AwayFromZero), (int)Math.Round(bottom, MidpointRounding.AwayFromZero), 96, 96, PixelFormats.Default);

            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                // A VisualBrush paints the element's current appearance into a rectangle at the
                // same offsets, so the element itself is drawn without being rendered directly
                // into the bitmap.
                var visualBrush = new VisualBrush(frameworkElement);
                drawingContext.DrawRectangle(visualBrush, null, new Rect(new Point(left, top), new Point(right, bottom)));
            }
            // Rendering happens after the using block closes the drawing context, because a
            // DrawingVisual's content is only committed when its context is closed.
            bitmap.Render(drawingVisual);

            return bitmap;
        }

        #endregion
        

        #region ShowAccessLevelDialog

        /// <summary>
        /// https://stackoverflow.com/questions/31720587/how-do-you-bind-to-a-command-on-a-remote-viewmodel
        /// </summary>
        [PostSharpCommand]
        public ICommand ShowAccessLevelDialogCommand { get; private set; }

        /// <summary>
        /// Runs as async void from the command, so the command returns as soon as the dialog is
        /// shown. Everything after each await continues later on the UI thread.
        /// </summary>
        public async void ShowAccessLevelDialogAsync()
        {
            // The username field is prefilled, and show and hide animations are turned off.
            var settings = new MahApps.Metro.Controls.Dialogs.LoginDialogSettings
            {
                InitialUsername = "Any",
                AnimateShow = false,
                AnimateHide = false
            };
            var data = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowLoginAsync(this.CurrentWindow,
                "Enter password for required access level.",
                "Leave empty for User acces level.\nCurrent level is: " + GlobalStuff.Default.CurrentAccessLevelName
                , settings);
            if (data == null)
                return; // dismissed
            // A blank or whitespace password drops straight to User level without checking
            // anything.
            if (string.IsNullOrWhiteSpace(data.Password))
                GlobalStuff.Default.SetAccesLevelToUser();
            else
            {
                // The result is read back from HasNoLevel after the attempt. The wrong-password
                // message appears only when no level was set.
                await GlobalStuff.Default.TrySetAccessLevelAsync(data.Password);
                if (GlobalStuff.Default.HasNoLevel)
                    await ShowDialogProvider.ShowInformationAsync("Wrong password.");
            }
        }


        #endregion
        #region OpenTopas3Converter

        /// <summary>
        /// https://stackoverflow.com/questions/31720587/how-do-you-bind-to-a-command-on-a-remote-viewmodel
        /// </summary>
        [PostSharpCommand]
        public ICommand OpenTopas3ConverterCommand { get; private set; }

        public void OpenTopas3Converter()
        {
            // A new window is built on every call, so invoking the command twice opens two
            // converters. Activate brings the new one to the front.
            var w = new SimpleMetroWindow(new Topas3ConverterView());
            w.Title = "WinTopas3 configuration converter";
            w.Show();
            w.Activate();
        }
        #endregion

        #region ManageSelfHostServer

        [PostSharpCommand]
        public ICommand ManageSelfHostedServersCommand
        {
            get; private set;
        }

        public void ManageSelfHostedServers()
        {
            // Each call creates a fresh manager view model that shares this instance's dialog
            // provider.
            SelfHostedServersManager viewModel = new SelfHostedServersManager(ShowDialogProvider);
            var w = new SimpleMetroWindow(new SelfHostedServerManagerView { DataContext = viewModel });
            w.Title = "SelfHosts Manager";
            w.Show();
            w.Activate();

        }

        #endregion
        #region RenameEthMotorBoard
        [PostSharpCommand]
        public ICommand LaunchRenameEthMotorBoardToolCommand
        {
            get; private set;
        }

        public void LaunchRenameEthMotorBoardTool()
        {
            // Same pattern as the self-host manager: a new view model and window per call, both
            // sharing the dialog provider.
            var viewModel = new RenameEthMotorBoardViewModel(ShowDialogProvider);
            var w = new SimpleMetroWindow(new RenameEthMotorBoardView { DataContext = viewModel });
            w.Title = "Manage Eth motor boards";
            w.Show();
            w.Activate();

        }
        #endregion

        [PostSharpCommand]
        public ICommand RequestToAcceptLicenseAgainCommand { get; private set; }


        public void RequestToAcceptLicenseAgain()
        {
            // Only sets the flag in GlobalStuff.Default; no dialog is shown from here.
            GlobalStuff.Default.HasUnAcceptedLicenseAgreement = true;
        }

        #region Device from zip configuration
        [PostSharpCommand]
        public ICommand CreateNewDeviceFromZippedConfigurationCommand { get; private set; }
        [PostSharpCommand]
        public ICommand CreateNewDeviceFromZippedConfigurationAsDemoCommand { get; private set; }

        public async void CreateNewDeviceFromZippedConfiguration()
        {
            // Holding left Shift while invoking prompts for a serial number first. Blank input
            // cancels the whole action.
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
            {
                var serialNumber = await ShowDialogProvider.GetUserInputAsync("Enter serial number", "");
                if (!string.IsNullOrWhiteSpace(serialNumber))
                    CreateNewDeviceFromZippedConfigurationMaybeAsDemoAsync(false, serialNumber);
            }
            else
                CreateNewDeviceFromZippedConfigurationMaybeAsDemoAsync(false);
        }
        /// <summary>
        /// The demo path never asks for a serial number.
        /// </summary>
        public void CreateNewDeviceFromZippedConfigurationAsDemo()
        {
            CreateNewDeviceFromZippedConfigurationMaybeAsDemoAsync(true);
        }

        /// <summary>
        /// After picking a zip, decides between a demo and a real launch, builds the launch
        /// options, and for real devices refuses a serial that a ready server already uses.
        /// </summary>
        async void CreateNewDeviceFromZippedConfigurationMaybeAsDemoAsync(bool asDemo, string newSerialNumber = "")
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "zipped Topas4 server conf|*_Configuration.zip;",
                Multiselect = false,
                CheckPathExists = true
            };
            bool? result = openDialog.ShowDialog();
            // ShowDialog gives null or false on cancel, so only an explicit true continues.
            if (true != result)
                return;
            if (openDialog.FileName == null)
                return;
            var selfHost = new SelfHostedServer();
            try
            {
                var isDemo = SelfHostedServer.IsConfigurationZipDemo(openDialog.FileName);
                // A real launch was asked for but the zip is a demo, so the user is asked.
                // Answering yes keeps asDemo false and launches as real; answering no switches to
                // a demo launch.
                if (!asDemo && isDemo)
                {
                    var askDemo = await ShowDialogProvider.AskForConfirmationAsync("This is demo configuration. Do you want to control real physical device?");
                    asDemo = !askDemo;
                    if (!asDemo && string.IsNullOrWhiteSpace(newSerialNumber))
                    {
                        var existingDemoSn = SelfHostedServer.GetSerialNumberFromZippedConfiguration(openDialog.FileName);
                        // Without a serial from the Shift prompt, the demo serial is cut at the
                        // first "-Demo-". For example, "X100-Demo-7" becomes "X100", and a serial
                        // without the marker is kept whole.
                        newSerialNumber = existingDemoSn.Split(new[] { "-Demo-" }, StringSplitOptions.None)[0];
                    }

                }

                if (asDemo)
                {
                    // Demo launch: access control allows all, and the configuration is converted
                    // to demo only when the zip is not already one.
                    var options = new SelfHostedServer.LaunchConfigurationFromZipOptions()
                    {
                        AccessControlAllowAll = true,
                        ConvertConfigurationToDemo = !isDemo,
                        ConvertConfigurationToReal = false
                    };
                    selfHost.LaunchFromConfigurationZipWithOptions(openDialog.FileName, options);
                }
                else
                {
                    // Real launch: access is not opened to all, a demo zip is converted to real,
                    // and the same serial is given to device and board. The serial may still be
                    // empty here.
                    var options = new SelfHostedServer.LaunchConfigurationFromZipOptions()
                    {
                        AccessControlAllowAll = false,
                        ConvertConfigurationToDemo = false,
                        ConvertConfigurationToReal = isDemo,
                        NewSerialNumberForDevice = newSerialNumber,
                        NewSerialNumberForBoard = newSerialNumber
                    };
                    // The chosen options are written to the trace as indented JSON.
                    Trace.WriteLine(JsonConvert.SerializeObject(options, Formatting.Indented));
                    var newSn = newSerialNumber;
                    // For the duplicate check, an empty serial falls back to the one stored in the
                    // zip.
                    if (string.IsNullOrWhiteSpace(newSn))
                        newSn = SelfHostedServer.GetSerialNumberFromZippedConfiguration(openDialog.FileName);
                    // Only real launches are checked against ready servers; the demo branch
                    // launches without this check.
                    if (SelfHostedServer.GetReadyServersSerialNumbers().Contains(newSn))
                    {
                        await ShowDialogProvider.ShowErrorAsync($"Device with the same serial number ({newSn}) already exists. Delete/inactivate it first (Tools>Self hosts>Manage Devices).");
                        return;
                    }
                    selfHost.LaunchFromConfigurationZipWithOptions(openDialog.FileName, options);
                }
            }
            catch (Exception ex)
            {
                // Any failure from reading the zip or launching is logged, and the user sees a
                // generic message pointing to the trace log.
                exceptionLogger.logException(ex);
                ShowDialogProvider.ShowErrorAsync($"Error while launching device. See .tracelog for more details.");
            }

        }
        #endregion

        #region Demo servers
        [PostSharpCommand]
        public ICommand LaunchDemoServerCommand
        {
            get; private set;
        }

        /// <summary>
        /// The command parameter arrives as object. Anything that is not a string is ignored
        /// without a message.
        /// </summary>
        public void LaunchDemoServer(object configurationName)
        {
            var conf = configurationName as string;
            if (conf == null)
                return;
            SelfHostedServer.DemoConfigurationsAvailable wantedDemo = SelfHostedServer.DemoConfigurationsAvailable.Invalid;
            // The parameter strings do not all match the enum member names, so each one is mapped
            // explicitly.
            switch (conf)
            {
                case "Motors12NoCalibration":
                    wantedDemo = SelfHostedServer.DemoConfigurationsAvailable.Motors12NoCalibration;
                    break;
                case "OrpheusF":
                    wantedDemo = SelfHostedServer.DemoConfigurationsAvailable.OrpheusF;
                    break;
                case "TopasPrimeNirUVis":
                    wantedDemo = SelfHostedServer.DemoConfigurationsAvailable.TopasPrimeWithNirUVis;
                    break;
                case "OrpheusHPAllOptions":
                    wantedDemo = SelfHostedServer.DemoConfigurationsAvailable.OrpheusHPAllOptions;
                    break;
                case "Cronus3P":
                    wantedDemo = SelfHostedServer.DemoConfigurationsAvailable.Cronus3P;
                    break;

                // An unknown name leaves wantedDemo at Invalid, shows an error, and nothing is
                // launched.
                default:
                    ShowDialogProvider.ShowErrorAsync($"Can't resolve demo configuration {conf}");
                    break;
            }
            // Each successful match launches a new SelfHostedServer instance.
            if (wantedDemo != SelfHostedServer.DemoConfigurationsAvailable.Invalid)
                new SelfHostedServer().LaunchDemoServer(wantedDemo);

        }
        #endregion

        /// <summary>
        /// Stores the dialog provider and owner window that the command methods read, then binds
        /// the commands on this instance.
        /// </summary>
        public ToolsMenuViewModel(IShowDialog showDialogProvider, MainWindow currentWindow)
        {
            ShowDialogProvider = showDialogProvider;
            CurrentWindow = currentWindow;
            PostSharpCommandBinder.BindCommands(this);
        }
    }
}
