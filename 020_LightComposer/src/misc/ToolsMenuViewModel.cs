/*
 * Backs the Tools menu of MainWindow with three commands: one opens a shutter control window, one
 * opens the device configuration window, and one asks for a password to change the access level.
 * Both tool windows use DeviceContext as their data context and open 30 pixels right of and below
 * the main window. They are cached, so a visible instance is reused rather than duplicated.
 */
using LightComposer.Device;
using LightComposer.OutputControl;
using EvmeVia.Abstractions;
using MahApps.Metro.Controls.Dialogs;
using PropertyChanged;
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace LightComposer.misc
{
    [SuppressPropertyChangedWarnings]
    public class ToolsMenuViewModel : INotifyPropertyChanged
    {
        MainWindow CurrentWindow { get; }
        public DeviceViewModel DeviceContext { get; }
        public ICommand ShowAccessLevelDialogCommand { get; }
        public ICommand ShowConfigurationViewCommand { get; }
        public ICommand OpenShutterWindowCommand { get; }
        

        public ToolsMenuViewModel(MainWindow currentWindow, DeviceViewModel deviceContext)
        {
            this.CurrentWindow = currentWindow;
            this.DeviceContext = deviceContext;
            ShowAccessLevelDialogCommand = new RelayCommand(obj => ShowAccessLevelDialogAsync());
            ShowConfigurationViewCommand = new RelayCommand(obj => ShowConfigurationView());
            OpenShutterWindowCommand = new RelayCommand(obj => OpenShutterWindow());
        }

        public SimpleMetroWindow ShutterControlViewCache { get; set; }
        
        void OpenShutterWindow()
        {
            
            // A closed WPF window cannot be shown again and reports IsVisible as false, so a new
            // window is built in that case. An open window is only brought to the front.
            if (ShutterControlViewCache is null || !ShutterControlViewCache.IsVisible)
            {
                var contr = new ShutterControlView() { DataContext = DeviceContext };
                ShutterControlViewCache = new SimpleMetroWindow(contr)
                {
                    Title = "Shutter Control",
                    Top = CurrentWindow.Top + 30,
                    Left = CurrentWindow.Left + 30
                };
            }
            ShutterControlViewCache.Show();
            ShutterControlViewCache.Activate();
        }
        public SimpleMetroWindow DeviceSettingsViewCache { get; set; }
        public SimpleMetroWindow ConfigurationViewCache { get; set; }
        void ShowConfigurationView()
        {
            // Follows the same reuse rule as the shutter window: the window is rebuilt when it is
            // missing or no longer visible.
            if (ConfigurationViewCache is null || !ConfigurationViewCache.IsVisible)
            {
                var contr = new ServiceDeviceView() { DataContext = DeviceContext };
                ConfigurationViewCache = new SimpleMetroWindow(contr)
                {
                    Title = "Configure LightComposer behavior",
                    Top = CurrentWindow.Top + 30,
                    Left = CurrentWindow.Left + 30
                };
            }
            ConfigurationViewCache.Show();
            ConfigurationViewCache.Activate();
        }

        /// <summary>
        /// This runs as async void from the command, so the command cannot await it, and exceptions
        /// surface on the UI synchronization context.
        /// </summary>
        private static async void ShowAccessLevelDialogAsync()
        {

            // InitialUsername fills the user box with "Any", but only the password is passed on.
            var loginSettings = new LoginDialogSettings() { InitialUsername="Any", AnimateShow=false, AnimateHide=false };
            var result = await new ShowDialogWithCurrentWindow().ResolveDialogShower()
                .ShowLoginAsync("Enter password for required access level." ,
                $"Leave empty for User access level.\nCurrent level is: {Globals.AccessLevelManager.CurrentAccessLevelName}" ,
                loginSettings);
            // A null result is treated as no login, which leaves the access level unchanged.
            if (result is null)
                return;
            await Globals.AccessLevelManager.TrySetAccessLevelAsync(result.Password);
        }

        public string Test
        {
            get => _test;
            set
            {
                // Ordinal comparison means a change in letter case counts as a new value and
                // raises PropertyChanged.
                if (string.Equals(this._test, value, StringComparison.Ordinal)) return; 
                this._test = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Test)));
            }
        }

        private string _test = "test";

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
