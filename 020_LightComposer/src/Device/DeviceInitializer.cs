/*
 * Sets up a device's output controls at startup and checks its services afterwards.
 * CreateOutputControlsFromConfig reads the per-channel settings and builds one
 * OutputControlViewModel per channel. It migrates the main configuration first, and every view
 * model shares one channel configuration object and the same output setter. InitializeShutters
 * closes the emission shutters and sets the laser's pulse picker divider to 1.
 * CheckServicesAfterInitialize logs hardware and configuration problems and passes the REST
 * server's state to each control's warning checker.
 */
using Garlic;
using LightComposer.OutputControl;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.Device
{
    public static class DeviceInitializer
    {
        /// <summary>
        /// Controls with no emission shutter are skipped. A null topas, or a null service on the
        /// path to the laser service, skips the divider call without error.
        /// </summary>
        public static void InitializeShutters(IEnumerable<OutputControlViewModel> outputControls, Locator topas)
        {
            foreach (var shutter in outputControls.Select(x => x.EmissionShutter))
            {
                if (shutter != null)
                {
                    shutter.IsClosed = true;
                }
            }

            topas?.ServicesProvider?.LaserService?.SetPulsePickerDivider(1);
        }

        /// <summary>
        /// Unlike InitializeShutters, this method does not null-check topas, its services provider
        /// or the configuration objects.
        /// </summary>
        public static void CheckServicesAfterInitialize(Locator topas, ObservableCollection<OutputControlViewModel> outputControls,
            DeviceConfiguration deviceConfiguration,
            DeviceServices deviceServices)
        {
            if (topas.ServicesProvider.HasHardwareFailure)
            {
                deviceServices.Logger.Error(
                    "Cannot connect to IOPA/Compressor/Beam steering module, make sure the Ethernet cable is plugged in and the host adapter is configured correctly"
                );
            }

            // An empty AdditionalShutters list only logs a warning, and the checks below still
            // run.
            if (deviceConfiguration.WavelengthSetterConfiguration.AdditionalShutters.Count == 0)
            {
                deviceServices.Logger.Warning("AdditionalShutters parameter in WavelengthSetter.json is empty. Depending on system configuration and software update history, the parameter may have been removed inadvertently. Please consult the factory configuration files and service history or reach out to Northwind Optics support for assistance.");
            }

            foreach (var control in outputControls)
            {
                // Every control is given the same REST-server started flag, together with the
                // message and the "REST" key its warning checker uses.
                control.OutputServices.WarningChecker.CheckIfNoError(deviceServices.RemoteControl.IsRestServerStarted, "REST services are malfunctioning. Restart application with admin rights to grant access", "REST");
            }
        }

        public static ObservableCollection<OutputControlViewModel> CreateOutputControlsFromConfig(DeviceConfiguration deviceConfiguration, DeviceServices deviceServices, Locator topas)
        {
            // One view model is built per entry read here, so an empty result gives an empty
            // collection.
            var readChannelsGeneralConfigs = Helpers.ConfigurationReader.ReadChannelsGeneralConfigs(deviceConfiguration.ConfigurationFilePaths, deviceServices.Logger);

            var channelsConfiguration = new OutputControl.ChannelSettings.OutputConfiguration(deviceConfiguration.DeviceConfigurationInfo)
            {
                ConfigurationFilePaths = deviceConfiguration.ConfigurationFilePaths,
                MainConfiguration = deviceConfiguration.MainConfiguration,
            };

            // A non-null migration result replaces the main configuration in the shared channel
            // configuration before any view model is built. A null result keeps the original.
            var updatedConfiguration = Helpers.ConfigurationHelpers.ConfigurationMigration.MigrateMainConfig(deviceConfiguration.MainConfiguration, deviceConfiguration.ConfigurationFilePaths.MainConfigurationFile);
            if (updatedConfiguration is not null)
            {
                channelsConfiguration.MainConfiguration = updatedConfiguration;
            }

            var outputControlModels = new ObservableCollection<OutputControlViewModel>();
            foreach (var outputControlSettings in readChannelsGeneralConfigs)
            {
                var outputControlModel = new OutputControlViewModel(topas, deviceServices.Logger, deviceServices.CompressorCalculator, deviceConfiguration.WavelengthSetterConfiguration, outputControlSettings, channelsConfiguration)
                {
                    OutputSetter = deviceServices.OutputSetter,
                };
                outputControlModels.Add(outputControlModel);
            }
            // If no channels were read, the selection becomes null.
            deviceConfiguration.SelectedOutputControlSettings = outputControlModels.FirstOrDefault();

            // IsOnlyControl is set only when exactly one channel exists. With two or more, no
            // control is marked.
            if (outputControlModels.Count == 1)
            {
                outputControlModels.First().IsOnlyControl = true;
            }

            return outputControlModels;
        }
    }
}
