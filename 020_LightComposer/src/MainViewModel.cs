using Garlic;
using LightComposer.Configuration;
using LightComposer.Device;
using EvmeVia.Abstractions;
using Serilog;
using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;
using ExceptionLogger = Utils.exceptionLogger;

namespace LightComposer
{
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        public MainViewModel(IMainWindowServices injectedWindowServices, ILogger logger)
        {
            OpenLogsButtonClickCommand = new RelayCommand(obj => OpenLogsButtonClick());
            InitializeSelectedDeviceCommand = new RelayCommand(InitializeSelectedDevice);
            InjectedWindowServices = injectedWindowServices;
            Logger = logger;
            var availableDevicesFound = ConfigurationPaths.ScanForDevices();

            AvailableDevices.Clear();
            foreach (var deviceFound in availableDevicesFound)
            {
                AvailableDevices.Add(deviceFound);
                Logger.Information("Found device: {0}", deviceFound.SerialNumber);
            }
            switch (availableDevicesFound.Count)
            {
                case 0:
                    Logger.Information("No devices found");
                    break;
                case 1:
                    _InitializeDevice(availableDevicesFound.Single());
                    break;
                default:
                    IsDeviceSelectionRequired = true;
                    break;
            }

            Globals.AccessLevelManager.SetInitialAccessLevel();
        }
        private IMainWindowServices InjectedWindowServices { get; }

        private ILogger Logger { get; }

        public ObservableCollection<DeviceConfigurationInfo> AvailableDevices { get; } = new ObservableCollection<DeviceConfigurationInfo>();

        private void InitializeSelectedDevice(object deviceConfigurationInfo)
        {
            if (!(deviceConfigurationInfo is DeviceConfigurationInfo deviceInfo)) return;

            SingleDevice?.Dispose();
            _InitializeDevice(deviceInfo);
        }
        public ICommand OpenLogsButtonClickCommand { get; }

        private void OpenLogsButtonClick()
        {
            var s = new mainHelpWindow(mainHelpWindow.HelpSections.Logs);
        }
        private void _InitializeDevice(DeviceConfigurationInfo deviceConfigurationInfo)
        {
            IsDeviceSelectionRequired = false;
            IsStartingUp = true;

            Logger.Information("Initializing device: {0}", deviceConfigurationInfo.SerialNumber);
            Task.Factory.StartNew(() =>
            {
                try
                {
                    SingleDevice =
                        new DeviceViewModel(InjectedWindowServices, Logger, deviceConfigurationInfo);

                    IsStartingUp = false;
                    SingleDevice.WaitTillAllMotorAreAtHomePosition();
                    DeviceInitializer.InitializeShutters(SingleDevice.OutputControls, SingleDevice.Topas);
                    SingleDevice.ApplyPreset(Logger);
                    ErrorMessage = SingleDevice.InitializationFailed;
                    HasStartupFailed = !string.IsNullOrEmpty(SingleDevice.InitializationFailed);
                    IsDemo = SingleDevice.DeviceConfiguration.MainConfiguration.IsDemo;
                }
                catch (DirectoryNotFoundException e)
                {
                    LogException(e);
                    ErrorMessage = "Configuration files were not found or they are corrupted.";
                }
                catch (AddressAlreadyInUseException e)
                {
                    LogException(e);
                    ErrorMessage =
                         "Could not start REST service, another application has already registered the required URL.";
                }
                catch (Newtonsoft.Json.JsonSerializationException e)
                {
                    LogException(e);
                    ErrorMessage = "Failed to parse configuration files.";
                }
                catch (Exception e)
                {
                    LogException(e);
                    ErrorMessage = "Unknown Error";
                }
            });
        }

        private void LogException(Exception ex)
        {
            Logger.Error("Failed to initialize with exception {exception}", ex);
            ExceptionLogger.logException(ex);
            IsStartingUp = false;
            IsDeviceSelectionRequired = false;
            HasStartupFailed = true;
        }

        public bool IsDemo
        {
            get
            {
                return _isDemo;
            }
            set
            {
                if (_isDemo == value)
                {
                    return;
                }
                _isDemo = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsDemo)));
            }
        }

        public DeviceViewModel SingleDevice
        {
            get
            {
                return DeviceVM;
            }
            set
            {
                if (object.Equals(DeviceVM, value))
                {
                    return;
                }
                DeviceVM = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasDevice)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(SingleDevice)));
            }
        }

        public bool IsDeviceSelectionRequired
        {
            get
            {
                return _isDeviceSelectionRequired;
            }
            private set { 
            if (_isDeviceSelectionRequired == value)
                {
                    return;
                    }
                _isDeviceSelectionRequired = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsDeviceSelectionRequired)));
            }
        }

        public bool IsStartingUp
        {
            get
            {
                return _isStartingUp;
            }
            private set
            {
                if (_isStartingUp == value)
                {
                    return;
                }
                _isStartingUp = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsStartingUp)));
            }
        }

        public bool HasStartupFailed
        {
            get
            {
                return _hasStartupFailed;
            }
            private set
            {
                if (_hasStartupFailed == value)
                {
                    return;
                }
                _hasStartupFailed = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasStartupFailed)));
            }
        }

        public bool HasDevice
        {
            get
            {
                return SingleDevice != null;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                if (string.Equals(_errorMessage, value, StringComparison.Ordinal))
                {
                    return;
                }
                _errorMessage = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ErrorMessage)));
            }
        }

        public ICommand InitializeSelectedDeviceCommand { get; }
        private bool _isDemo;
        private LightComposer.Device.DeviceViewModel DeviceVM;
        private bool _isDeviceSelectionRequired;
        private bool _isStartingUp;
        private bool _hasStartupFailed;
        private string _errorMessage;
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposedValue)
            {
                return;
            }

            if (SingleDevice != null)
            {
                CloseAllShutters(SingleDevice.Topas);

                SingleDevice.Dispose();
            }
            this._disposedValue = true;
        }

        private static void CloseAllShutters(LeanLocator topas)
        {
            foreach (var shutter in topas.ShuttersViewModel.Shutters)
            {
                shutter?.CloseShutter();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [GeneratedCode("PropertyChanged.Fody", "3.4.1.0"), DebuggerNonUserCode]
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, eventArgs);
            }
        }

        private bool _disposedValue;
    }
}
