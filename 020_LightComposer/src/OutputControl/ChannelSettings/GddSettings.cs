using System.Collections.Generic;
using System.ComponentModel;
using LightComposer.Preferences;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LightComposer.OutputControl.ChannelSettings
{
    /// <summary>
    /// How a channel chooses its GDD, kept in the channel's GDDSettings.json. Fody weaves in
    /// INotifyPropertyChanged, so every change is written back to the file.
    /// </summary>
    public class GddSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Saved by member name, so reordering the enum does not change older files.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public NewWavelengthGddLogic NewWavelengthGDDLogic { get; set; } = NewWavelengthGddLogic.ZeroOrNearest;

        public bool PreferFastTuningForSmallGDDSteps { get; set; }

        public bool UseGDDPresetCalibrationCurve { get; set; }

        public string ActiveGDDPresetCalibrationCurve { get; set; } = "DEFAULT";

        /// <summary>
        /// The preset curves of the channel's interaction, read from the optical configuration.
        /// </summary>
        [JsonIgnore]
        public List<BasicInteractionInfo> AvailableGDDPresetCurves { get; set; } = new List<BasicInteractionInfo>();
    }
}
