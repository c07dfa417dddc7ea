/*
 * Holds the device configuration info that all channels share, the file paths derived from it, and
 * the main configuration, with change notification added to its settable properties.
 */
using LightComposer.Configuration;
using PropertyChanged;

namespace LightComposer.OutputControl.ChannelSettings
{
    /// <summary>
    /// The device-wide configuration that every channel reads.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class OutputConfiguration
    {
        public OutputConfiguration(DeviceConfigurationInfo deviceConfigurationInfo)
        {
            DeviceConfigurationInfo = deviceConfigurationInfo;
            ConfigurationFilePaths = new ConfigurationPaths(deviceConfigurationInfo);
        }

        public DeviceConfigurationInfo DeviceConfigurationInfo { get; }

        public ConfigurationPaths ConfigurationFilePaths { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public ExtendedOPAConfiguration MainConfiguration { get; set; }
    }
}
