using System.Collections.Generic;

namespace LightComposer.Device
{
    /// <summary>
    /// The output each channel is set to when the device starts (StartupPreset.json). A NaN value
    /// is left as it is.
    /// </summary>
    public class StartupPreset
    {
        public List<ChannelStartupPreset> Channels { get; set; } = new List<ChannelStartupPreset>();
    }

    public class ChannelStartupPreset
    {
        public int ChannelId { get; set; }

        public double Wavelength { get; set; } = double.NaN;

        /// <summary>
        /// In fs².
        /// </summary>
        public double GDD { get; set; } = double.NaN;

        /// <summary>
        /// Target transmission of the channel's attenuator in percent.
        /// </summary>
        public double AttenuatorPower { get; set; } = double.NaN;
    }
}
