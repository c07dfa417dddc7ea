using System.IO;
using LightComposer.Configuration;
using LightComposer.OutputControl;
using LightComposer.Setters.OutputSetter;
using Newtonsoft.Json;
using PropertyChanged;

namespace LightComposer.Device
{
    /// <summary>
    /// One device's configuration: where its files are, its main configuration (Main.json) and the
    /// wavelength setter's (WavelengthSetter.json), and the state shared by its channels.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class DeviceConfiguration
    {
        public DeviceConfiguration(DeviceConfigurationInfo deviceConfigurationInfo, ConfigurationPaths configurationFilePaths,
            ExtendedOPAConfiguration mainConfiguration, WavelengthSetterConfiguration wavelengthSetterConfiguration)
        {
            DeviceConfigurationInfo = deviceConfigurationInfo;
            ConfigurationFilePaths = configurationFilePaths;
            MainConfiguration = mainConfiguration;
            WavelengthSetterConfiguration = wavelengthSetterConfiguration;
        }

        public DeviceConfigurationInfo DeviceConfigurationInfo { get; }

        public ConfigurationPaths ConfigurationFilePaths { get; }

        public ExtendedOPAConfiguration MainConfiguration { get; set; }

        public WavelengthSetterConfiguration WavelengthSetterConfiguration { get; set; }

        /// <summary>
        /// The channel that the device view shows and that the archive log follows.
        /// </summary>
        public OutputControlViewModel SelectedOutputControlSettings { get; set; }

        /// <summary>
        /// Kept current by the channel looper once a second.
        /// </summary>
        public bool DeviceIsNotReady { get; set; } = true;

        /// <summary>
        /// Missing Main.json and WavelengthSetter.json are written with their defaults first. A
        /// missing device folder throws DirectoryNotFoundException, unreadable JSON
        /// JsonSerializationException.
        /// </summary>
        public static DeviceConfiguration Read(DeviceConfigurationInfo deviceConfigurationInfo)
        {
            var paths = new ConfigurationPaths(deviceConfigurationInfo);
            if (!Directory.Exists(paths.DeviceConfigurationFolder))
            {
                throw new DirectoryNotFoundException("Device configuration folder was not found: " + paths.DeviceConfigurationFolder);
            }

            ConfigurationPaths.CreateDefaultFileIfNotExists(paths.MainConfigurationFile, new ExtendedOPAConfiguration());
            ConfigurationPaths.CreateDefaultFileIfNotExists(paths.WavelengthSetterConfigurationFile, new WavelengthSetterConfiguration());

            var mainConfiguration = JsonConvert.DeserializeObject<ExtendedOPAConfiguration>(File.ReadAllText(paths.MainConfigurationFile));
            var wavelengthSetterConfiguration = JsonConvert.DeserializeObject<WavelengthSetterConfiguration>(File.ReadAllText(paths.WavelengthSetterConfigurationFile));
            return new DeviceConfiguration(deviceConfigurationInfo, paths, mainConfiguration, wavelengthSetterConfiguration);
        }
    }
}
