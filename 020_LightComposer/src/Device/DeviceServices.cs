/*
 * Holds the long-lived services of one device: logger, compressor calculator, output setter,
 * channel looper, configuration editor, REST hosts and UDP discovery sender. The constructor
 * builds the calculator, the output setter, the looper and the editor. InitializeServices must
 * then run to store the device configuration, start the REST hosts, configure the looper and start
 * advertising. The discovery callback reads the stored DeviceConfiguration, so the advertiser is
 * created only after it is set. Dispose tears these down in reverse, tolerating an advertiser or
 * host list that was never created.
 */
using Garlic;
using LightComposer.Device.Helpers.ExternalProcesses;
using LightComposer.GlobalHelpers;
using LightComposer.GlobalHelpers.SystemVersion;
using LightComposer.OutputControl;
using LightComposer.Setters.OutputSetter;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel.Web;
using System.Windows;
using UdpLocatorV2;
using VisualPropertyEditor;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.Device
{
    public class DeviceServices : IDisposable
    {
        private readonly List<OutputControl.ChannelSettings.ChannelSettings> _outputControlsSettings;
        /// <summary>
        /// Stays null until InitializeServices runs.
        /// </summary>
        public UdpServiceSender ServiceAdvertiser { get; private set; }
        public RemoteControl RemoteControl { get; } = new();
        private ChannelLopper ChannelLopper { get; }
        public ILogger Logger { get; }
        public OutputSetter OutputSetter { get; }
        public CompressorCalculator CompressorCalculator { get; }
        public IMainWindowServices InjectedWindowServices { get; }
        public PropertyEditor ConfigurationEditor { get; }
        /// <summary>
        /// Set by InitializeServices and read by LocatorDescriptionProvider on each discovery
        /// request.
        /// </summary>
        private DeviceConfiguration DeviceConfiguration { get; set; }
        public PropertyEditor OutputControlsSettingsEditor { get; set; }

        public DeviceServices(ILogger logger, IMainWindowServices mainWindowServices, Locator topas, DeviceConfiguration deviceConfiguration, DeviceViewModel deviceViewModel)
        {
            Logger = logger;
            InjectedWindowServices = mainWindowServices;
            // The calculator is shared by the output setter, the output control view models and
            // the compressor view model.
            CompressorCalculator = new CompressorCalculator(deviceConfiguration.MainConfiguration.CompressorMixerIndex, new MotorsPositionCalculatorInputsViaLocator(topas));

            // An unknown or missing SystemVersion is matched without regard to case, and otherwise
            // falls back to Unknown instead of throwing.
            SystemVersion systemVersion = Enum.TryParse(deviceConfiguration.MainConfiguration.SystemVersion, true, out SystemVersion parsedVersion) ? parsedVersion : SystemVersion.Unknown;

            // The setter receives a lambda, so each read picks up whatever
            // WavelengthSetterConfiguration the device configuration holds at that moment.
            OutputSetter = new OutputSetter(topas, CompressorCalculator, deviceConfiguration.ConfigurationFilePaths, () => deviceConfiguration.WavelengthSetterConfiguration, Logger, systemVersion);
            ChannelLopper = new ChannelLopper(topas, deviceViewModel);
            // The editor is a WPF control, so it is made on the UI thread.
            ConfigurationEditor = Application.Current.Dispatcher.Invoke(() => new PropertyEditor(deviceConfiguration.MainConfiguration));
        }

        /// <summary>
        /// Returns the compressor calibration view model built on the UI thread. It also resets the
        /// global access level to user.
        /// </summary>
        public CompressorOutputViewModel InitializeServices(DeviceViewModel deviceViewModel, DeviceConfiguration deviceConfiguration, Locator topas)
        {
            this.DeviceConfiguration = deviceConfiguration;
            // The REST hosts' address filter reads it on every request.
            RemoteControl.MainConfiguration = deviceConfiguration.MainConfiguration;

            // The hosts listen on the configured REST port and are given the device serial number.
            RemoteControl.RestServices = MiscHelpers.CreateWebServiceHosts(
                 deviceViewModel, Logger, RemoteControl,
                 deviceConfiguration.MainConfiguration.RestServicesPort,
                 deviceConfiguration.DeviceConfigurationInfo.SerialNumber);

            CompressorOutputViewModel compressorCalibrationViewModel = null;
            // Invoke blocks until the UI thread has run the lambda, so the variable is assigned
            // before it is returned.
            Application.Current.Dispatcher.Invoke(() =>
            {
                compressorCalibrationViewModel = new CompressorOutputViewModel(topas, CompressorCalculator);
            });

            ChannelLopper.ConfigureLooper();

            // The sender calls LocatorDescriptionProvider with the caller's endpoint to build each
            // reply.
            this.ServiceAdvertiser = new UdpServiceSender(LocatorDescriptionProvider);

            GlobalStuff.Default.SetAccesLevelToUser();

            return compressorCalibrationViewModel;
        }

        /// <summary>
        /// Stops discovery, the REST hosts and the looper, then the output setter, which saves the
        /// learned beam positions.
        /// </summary>
        public void Dispose()
        {
            ServiceAdvertiser?.Dispose();
            // The empty-list fallback covers the case where InitializeServices never assigned the
            // hosts. Hosts are aborted rather than closed.
            foreach (var host in RemoteControl.RestServices ?? new List<WebServiceHost>())
            {
                host?.Abort();
            }

            ChannelLopper.Dispose();
            OutputSetter.Dispose();
        }

        /// <summary>
        /// Refreshes RemoteControl's configuration from the stored device configuration and then
        /// reports the serial number and REST port. It also reports whether the caller's IP address
        /// passes the same "PUT" remote-control check as the REST hosts.
        /// </summary>
        private LightComposerPeerDescription LocatorDescriptionProvider(IPEndPoint caller)
        {
            RemoteControl.MainConfiguration = DeviceConfiguration.MainConfiguration;

            var callerHasRights = RemoteControl.CheckAllowRemoteControl(caller.Address.ToString(), "PUT");
            return new LightComposerPeerDescription
            {
                SerialNumber = this.DeviceConfiguration.DeviceConfigurationInfo.SerialNumber,
                CallerHasAccessRights = callerHasRights,
                RestPort = this.DeviceConfiguration.MainConfiguration.RestServicesPort
            };
        }
    }
}
