/*
 * Bindable preset of wavelength, GDD and attenuator power, each defaulting to zero.
 */
using PropertyChanged;

namespace LightComposer.OutputControl.ChannelSettings
{
    [AddINotifyPropertyChangedInterface]
    public class OutputPreset
    {
        public double Wavelength { get; set; }
        public double GDD { get; set; }
        public double AttenuatorPower { get; set; }
    }
}
