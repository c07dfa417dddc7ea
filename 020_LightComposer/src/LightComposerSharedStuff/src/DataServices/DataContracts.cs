/*
 * Shared data shapes for device state, presets and channel limits. NewWavelengthData follows the
 * same pattern as the external payloads: a required wavelength that fails deserialization when it
 * is absent. NewDeviceOutputData gathers per-channel ChannelData with device-wide status such as
 * shutters, pump readiness, measured wavelength, pulse duration and power. Presets hold GDD preset
 * entries whose properties start filled in, so newly created objects carry no null strings, ranges
 * or lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace LightComposer.LightComposerSharedStuff.src.DataServices
{
    [DataContract]
    public class NewWavelengthData
    {
        [DataMember(IsRequired = true)]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public double Wavelength { get; set; }
    }
    public class NewShutterData
    {
        public bool IsOpen { get; set; }
    }

    public class NewDeviceOutputData
    {
        [DataMember(Order = 1)]
        public List<ChannelData> ChannelsData { get; set; }
        [DataMember(Order = 3)]
        public bool IsPumpLaserReady { get; set; }

        [DataMember(Order = 10)]
        public string WavelengthSettingState { get; set; }

        [DataMember(Order = 11)]
        public int PulsePickerDivider { get; set; }

        [DataMember(Order = 15)]
        public ShutterData Shutters { get; set; }

        [DataMember(Order = 100)]
        public double MeasuredWavelength { get; set; }

        [DataMember(Order = 105)]
        public double PulseDuration { get; set; }

        [DataMember(Order = 110)]
        public double Power { get; set; }
    }


    public class PresetsData
    {
        /// <summary>
        /// Starts as an empty list, so callers can add presets or enumerate without a null check.
        /// </summary>
        public List<GDDPresetData> GDDPreset { get; set; } = new List<GDDPresetData>();
    }

    public class GDDPresetData
    {
        /// <summary>
        /// Type and BaseType both default to InteractionSH.Non, and Description defaults to an
        /// empty string, so an unconfigured preset still has non-null text.
        /// </summary>
        public string Type { get; set; } = Mint.OpticalSystem.InteractionSH.Non;
        public string BaseType { get; set; } = Mint.OpticalSystem.InteractionSH.Non;
        public string Description { get; set; } = "";
        public Mint.Abstractions.Generic.DoubleRange OutputRange { get; set; } = new Mint.Abstractions.Generic.DoubleRange();
    }

    public class ChannelData
    {
        [DataMember(Order = 2)]
        public string ChannelName { get; set; }
        [DataMember(Order = 3)]
        public double Wavelength { get; set; }
        [DataMember(Order = 4)]
        public bool IsWavelengthSet { get; set; }

        /// <summary>
        /// GDD is nullable so a channel can leave it unset. Null then stays distinct from a real 0.
        /// </summary>
        [DataMember(Order = 5)]
        public double? GDD { get; set; }

        [DataMember(Order = 20)]
        public bool? IsBeamSteeringActive { get; set; }

        [DataMember(Order = 25)]
        public List<ForwardedBeamPosition> BeamPositions { get; set; } = new List<ForwardedBeamPosition>();

        [DataMember(Order = 26)]
        public List<BeamMirrorPosition> BeamMirrorTargetPositions { get; set; } = new List<BeamMirrorPosition>();
        [DataMember(Order = 26)]
        public List<BeamMirrorPosition> BeamMirrorActualPositions { get; set; } = new List<BeamMirrorPosition>();

    }

    public class AttenuatorData
    {
        public double AttenuatorPercentage { get; set; }
    }
    public class AutoBeamSteeringData
    {
        public bool AutoBeamSteeringIsEnabled { get; set; }
    }
    public class ChannelRanges
    {
        /// <summary>
        /// Both ranges start out null until they are assigned.
        /// </summary>
        public Range WavelengthRange { get; set; }
        public Range GDDRange { get; set; }
    }

    /// <summary>
    /// Within this namespace, Range resolves to this class rather than System.Range, because types
    /// declared in the enclosing namespace take precedence over imported ones.
    /// </summary>
    public class Range
    {
        public double Max { get; set; }
        public double Min { get; set; }
    }
}
