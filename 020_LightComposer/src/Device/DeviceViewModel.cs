/*
 * Builds a device from its configuration. The steps are: read the configuration, connect to the
 * device's server, and build the services and one OutputControlViewModel per channel. The channels
 * are then joined to the shared output setter, after which the services start. After construction,
 * WaitTillAllMotorAreAtHomePosition blocks until the device is ready and ApplyPreset sets the
 * startup preset. A 5-second loop saves changed beam stabilization settings. Dispose tears these
 * down in a fixed order and runs only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EvmeVia.Abstractions;
using Garlic;
using LightComposer.Attenuator;
using LightComposer.Configuration;
using LightComposer.Device.Helpers;
using LightComposer.Device.Helpers.ConfigurationHelpers;
using LightComposer.Device.Helpers.ExternalProcesses;
using LightComposer.Device.Helpers.TopasHelpers;
using LightComposer.GlobalHelpers;
using LightComposer.Logging;
using LightComposer.OutputControl;
using LightComposer.Preferences;
using LightComposer.Setters.ShutterSetter;
using Serilog;
using Utils;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.Device
{
    /// <summary>
    /// One device and its channels: connects to the device's server, starts the services shared
    /// by the channels (output setter, REST hosts, discovery), creates a channel for each channel
    /// folder, and supervises the shutters and the archive log.
    /// </summary>
    public class DeviceViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// How long the start waits for the connection and for the motors to finish homing.
        /// </summary>
        public static TimeSpan StartupTimeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// This lock is passed to every save of beam settings, so two writes to the configuration
        /// files never overlap.
        /// </summary>
        private readonly object _beamSettingsWriteLock = new object();
        /// <summary>
        /// Holds the beam settings last saved for each channel. It starts empty, so a channel's
        /// first pass compares against null.
        /// </summary>
        private readonly Dictionary<OutputControlViewModel, string> _lastBeamSettings = new Dictionary<OutputControlViewModel, string>();
        private readonly UpdateStateHelper _beamSettingsLooper;
        private bool _disposedValue;

        public DeviceViewModel(IMainWindowServices windowServices, ILogger logger, DeviceConfigurationInfo deviceConfigurationInfo)
        {
            WindowServices = windowServices;
            Logger = logger;
            // The configuration is read first because every step below uses it.
            DeviceConfiguration = DeviceConfiguration.Read(deviceConfigurationInfo);

            RestartDeviceCommand = new RelayCommand(obj => TopasStateHandlers.RestartTopasDevice(Topas));
            OpenRemoteControlHelpCommand = new RelayCommand(obj => RemoteControl.OpenRemoteControlHelp(DeviceConfiguration.MainConfiguration, deviceConfigurationInfo.SerialNumber));
            SaveConfigurationCommand = new RelayCommand(obj => SaveConfiguration());
            SaveChannelSettingsCommand = new RelayCommand(obj => DeviceConfiguration.SelectedOutputControlSettings?.SaveSettings());

            // A device whose configuration sits in the server's own folder runs that server here.
            if (!deviceConfigurationInfo.IsExplicit)
            {
                ProcessesLauncher.LaunchTopasServerExeFromSerialNumber(deviceConfigurationInfo.SerialNumber);
            }

            Topas = (Locator)TopasStateHandlers.CreateTopasFromSN(deviceConfigurationInfo.SerialNumber, false);
            if (!App.CommandLineParams.MockUI)
            {
                // BeginInvoke queues the dialog on the UI thread and the returned task is not
                // awaited, so the constructor does not wait for it. A mock UI skips it entirely.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => DialogHelper.LaunchTopasServer(Topas).ConfigureAwait(false)));
            }

            // The order below matters. The channels need the services, the joining needs the
            // channels, and the services are started and checked only after the channels are
            // joined to the output setter.
            DeviceServices = new DeviceServices(logger, windowServices, Topas, DeviceConfiguration, this);
            OutputControls = DeviceInitializer.CreateOutputControlsFromConfig(DeviceConfiguration, DeviceServices, Topas);
            JoinChannelsToOutputSetter();
            CompressorOutputViewModel = DeviceServices.InitializeServices(this, DeviceConfiguration, Topas);
            DeviceInitializer.CheckServicesAfterInitialize(Topas, OutputControls, DeviceConfiguration, DeviceServices);

            StartupPreset = ConfigurationReader.ReadStartupPreset(DeviceConfiguration.ConfigurationFilePaths);
            // The shutter supervisor receives the finished channel list, so it must be built after
            // the channels.
            ShutterSupervisor = new ShutterSupervisor(Topas, OutputControls, DeviceConfiguration.MainConfiguration, logger);

            // A blank configured root falls back to the application's logs folder.
            var logsRoot = string.IsNullOrWhiteSpace(DeviceConfiguration.MainConfiguration.SylosLogsRoot)
                ? ApplicationFolders.LogsFolder
                : DeviceConfiguration.MainConfiguration.SylosLogsRoot;
            // The lambdas read the selected channel at each call, so the log follows selection
            // changes. They give NaN when no channel is selected.
            SylosLogger = new SylosLogger(logsRoot, Topas.ShuttersViewModel, Topas.PowerMetersViewModel,
                () => DeviceConfiguration.SelectedOutputControlSettings?.ActualWavelength ?? double.NaN,
                () => DeviceConfiguration.SelectedOutputControlSettings?.CurrentGDD ?? double.NaN);

            // Created last, so the first save pass finds all channels in place; exceptions from a
            // pass are ignored and the next pass still runs.
            _beamSettingsLooper = new UpdateStateHelper(TimeSpan.FromSeconds(5), SaveChangedBeamStabilizationSettings) { IgnoreExceptions = true };
        }

        private IMainWindowServices WindowServices { get; }

        private ILogger Logger { get; }

        public Locator Topas { get; }

        public DeviceConfiguration DeviceConfiguration { get; }

        public DeviceServices DeviceServices { get; }

        public ObservableCollection<OutputControlViewModel> OutputControls { get; }

        public CompressorOutputViewModel CompressorOutputViewModel { get; }

        public StartupPreset StartupPreset { get; }

        private ShutterSupervisor ShutterSupervisor { get; }

        private SylosLogger SylosLogger { get; }

        /// <summary>
        /// The attenuator of the channel the device view shows.
        /// </summary>
        public AttenuatorViewModel Attenuator => DeviceConfiguration.SelectedOutputControlSettings?.OPAAttenuator;

        /// <summary>
        /// Empty while the start went well; otherwise why it did not.
        /// </summary>
        public string InitializationFailed { get; private set; } = string.Empty;

        public IEnumerable<NewWavelengthGddLogic> NewWavelengthGddLogics => Enum.GetValues(typeof(NewWavelengthGddLogic)).Cast<NewWavelengthGddLogic>();

        public ICommand RestartDeviceCommand { get; }

        public ICommand OpenRemoteControlHelpCommand { get; }

        public ICommand SaveConfigurationCommand { get; }

        public ICommand SaveChannelSettingsCommand { get; }

        /// <summary>
        /// Blocks until the device is connected and no motor is homing or moving, or until
        /// StartupTimeout has passed, which sets InitializationFailed.
        /// </summary>
        public void WaitTillAllMotorAreAtHomePosition()
        {
            var stopwatch = Stopwatch.StartNew();
            // The condition is polled every 200 ms, and GetResult blocks the calling thread. The
            // check Count > 0 keeps an empty motor list from counting as all homed.
            var isDone = Waiter.WaitTillTrueOfFailed(
                () => Topas.ServicesProvider.IsConnected && Topas.AllMotorsViewModel.Motors.Count > 0 &&
                      Topas.AllMotorsViewModel.Motors.All(d => !d.Motor.IsHoming && !d.Motor.IsMoving),
                () => stopwatch.Elapsed > StartupTimeout,
                TimeSpan.FromMilliseconds(200)).GetAwaiter().GetResult();
            if (isDone)
            {
                Logger.Information("All motors are at their home position");
                return;
            }

            // After a timeout, the message tells a lost connection apart from motors that never
            // settled.
            InitializationFailed = Topas.ServicesProvider.IsConnected
                ? "Motors did not reach their home position."
                : "Could not connect to device " + DeviceConfiguration.DeviceConfigurationInfo.SerialNumber + ".";
            Logger.Error(InitializationFailed);
        }

        /// <summary>
        /// Sets each channel of the startup preset, one after the other, unless the wavelength
        /// setter's configuration skips the initial setting. A channel whose output cannot be set
        /// is logged and the others still are.
        /// </summary>
        public void ApplyPreset(ILogger logger)
        {
            if (DeviceConfiguration.WavelengthSetterConfiguration.SkipInitialWavelengthSet)
            {
                logger.Information("Startup preset is skipped by configuration");
                return;
            }

            if (StartupPreset == null)
            {
                logger.Information("No startup preset found");
                return;
            }

            foreach (var channelPreset in StartupPreset.Channels)
            {
                // Channels are matched by ChannelId, and only the first match is used.
                var channel = OutputControls.FirstOrDefault(d => d.ChannelSettings.GeneralSettings.ChannelId == channelPreset.ChannelId);
                if (channel == null)
                {
                    logger.Warning("Startup preset names channel {channelId}, which does not exist", channelPreset.ChannelId);
                    continue;
                }

                ApplyChannelPreset(channel, channelPreset, logger);
            }
        }

        private void ApplyChannelPreset(OutputControlViewModel channel, ChannelStartupPreset channelPreset, ILogger logger)
        {
            var general = channel.ChannelSettings.GeneralSettings;
            // A static wavelength or a NaN preset wavelength skips output setting entirely, but
            // the attenuator below is still applied.
            if (!general.IsWavelengthStatic && !double.IsNaN(channelPreset.Wavelength))
            {
                // The input is built from the preset wavelength, using the channel's current GDD
                // for any GDD logic.
                var input = OutputHelpers.GetOutputSettingsForNewWavelength(channelPreset.Wavelength, channel.ChannelSettings.GddSettings,
                    channel.OutputServices.CompressorCalculator, channel.OutputSetter, channel.CurrentGDD);
                if (!general.IsGddStatic && !double.IsNaN(channelPreset.GDD))
                {
                    input.GDD = channelPreset.GDD;
                    input.GDDLogic = Setters.OutputSetter.Models.SetOutputInputs.GddSetLogic.SuppliedValue;
                    // The target shown is the preset GDD divided by 1000; for example, a preset of
                    // 2000 shows 2.
                    channel.SetTargetGDDButDontChangeActual(channelPreset.GDD / 1000);
                }

                channel.ChangeTargetWavelengthWithoutActual(channelPreset.Wavelength);
                // Waiting here sets the channels one at a time, in preset order.
                var result = channel.OutputSetter.SetOutput(input, channel).GetAwaiter().GetResult();
                // A null result is also treated as a failure, and its reason is then logged as
                // null.
                if (result == null || result.Failed)
                {
                    logger.Error("Startup preset of channel {channel} was not set: {reason}", general.ChannelName, result?.FailReason);
                }
            }

            // The attenuator is applied even when setting the output failed.
            if (!general.IsPowerAttenuatorStatic && channel.OPAAttenuator != null && !double.IsNaN(channelPreset.AttenuatorPower))
            {
                channel.OPAAttenuator.TargetTransmission = channelPreset.AttenuatorPower;
            }
        }

        public void ShowGDDMenu()
        {
            DeviceConfiguration.SelectedOutputControlSettings?.ShowGDDMenuCommand.Execute(null);
        }

        /// <summary>
        /// This is async void, so the exception is caught here; an escaping exception would
        /// otherwise go unobserved by the command that called it.
        /// </summary>
        private async void SaveConfiguration()
        {
            try
            {
                await ConfigurationMigration.SaveConfiguration(DeviceServices.ConfigurationEditor, Logger,
                    DeviceConfiguration.ConfigurationFilePaths.MainConfigurationFile, WindowServices);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Main configuration could not be saved");
            }
        }

        /// <summary>
        /// The output setter closes and restores the channels' emission shutters and holds their
        /// external attenuators while it sets an output.
        /// </summary>
        private void JoinChannelsToOutputSetter()
        {
            var outputSetter = DeviceServices.OutputSetter;
            // Shutter id -1 is excluded and duplicates are removed. For example, ids 2, 2 and -1
            // add only 2.
            outputSetter.OutputShutters.AddRange(OutputControls
                .Select(d => d.ChannelSettings.GeneralSettings.EmissionShutterId)
                .Where(d => d != -1)
                .Distinct());
            outputSetter.ExternalAttenuators.AddRange(OutputControls
                .Select(d => d.ExternalAttenuatorViewModel)
                .Where(d => d != null));
            // Only the first channel that has a laser attenuator, and the first that has an OPA
            // attenuator, is joined; others are ignored.
            outputSetter.LaserAttenuator = OutputControls.Select(d => d.LaserAttenuator).FirstOrDefault(d => d != null);
            outputSetter.OPAAttenuator = OutputControls.Select(d => d.OPAAttenuator).FirstOrDefault(d => d != null);
        }

        /// <summary>
        /// Saves a channel's beam stabilization settings whenever they have changed.
        /// </summary>
        private void SaveChangedBeamStabilizationSettings()
        {
            foreach (var channel in OutputControls.Where(d => d.HasOutputBeamStabilization))
            {
                // On the first pass TryGetValue leaves last null. What the helper returns becomes
                // the baseline for the next comparison.
                _lastBeamSettings.TryGetValue(channel, out var last);
                _lastBeamSettings[channel] = Helpers.ConfigurationHelpers.SettingsHelper.CheckIfSettingsHaveChanged(last,
                    channel.OutputBeamStabilizer, _beamSettingsWriteLock, DeviceConfiguration.ConfigurationFilePaths, Logger);
            }
        }

        /// <summary>
        /// Stops the loops first, then the channels, the REST hosts and discovery, and last the
        /// connection to the device.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (_disposedValue)
            {
                return;
            }

            if (disposing)
            {
                // The loops stop first, so no save or log write runs against channels that are
                // being disposed.
                _beamSettingsLooper?.Dispose();
                SylosLogger?.Dispose();
                foreach (var channel in OutputControls ?? new ObservableCollection<OutputControlViewModel>())
                {
                    channel.Dispose();
                }

                DeviceServices?.Dispose();
                CompressorOutputViewModel?.Dispose();
                // The connection goes last, because everything disposed above may still use it.
                Topas?.Dispose();
            }

            _disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
