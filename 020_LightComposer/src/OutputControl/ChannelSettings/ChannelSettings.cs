using System.Collections.ObjectModel;
using LightComposer.Attenuator;
using PropertyChanged;

namespace LightComposer.OutputControl.ChannelSettings
{
    /// <summary>
    /// Everything read from one channel's folder. Only GeneralSettings is always present; the other
    /// files are optional.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class ChannelSettings
    {
        public GeneralChannelSettings GeneralSettings { get; set; } = new GeneralChannelSettings();

        public OutputBeamStabilizationSettings OutputBeamStabilizationSettings { get; set; }

        public GddSettings GddSettings { get; set; }

        public ExternalAttenuatorSettings ExternalAttenuatorSettings { get; set; }

        public ObservableCollection<OutputPreset> OutputPresets { get; set; } = new ObservableCollection<OutputPreset>();
    }
}
