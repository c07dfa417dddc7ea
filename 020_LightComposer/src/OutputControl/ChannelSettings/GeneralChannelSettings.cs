/*
 * Holds per-channel configuration flags, identifiers and names as plain auto-properties marked
 * [DataMember] for serialization. The class has no logic of its own and exposes a PropertyChanged
 * event for binding.
 */
using Serilog;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace LightComposer.OutputControl.ChannelSettings
{
    public class GeneralChannelSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public bool IsDisabled { get; set; }

        [DataMember]
        public string ChannelName { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, unlike ChannelName, OutputType and
        /// ResidualPower, which default to null.
        /// </summary>
        [DataMember]
        public string Interaction { get; set; } = string.Empty;

        [DataMember]
        public bool IsWavelengthStatic { get; set; }

        [DataMember]
        public bool IsGddStatic { get; set; }

        [DataMember]
        public bool HasBeamSteering { get; set; }

        /// <summary>
        /// Starts at -1 rather than 0 when no value is assigned.
        /// </summary>
        [DataMember]
        public int EmissionShutterId { get; set; } = -1;

        [DataMember]
        public bool IsPowerAttenuatorStatic { get; set; }

        [DataMember]
        public string OutputType { get; set; }

        [DataMember]
        public int ChannelId { get; set; }

        [DataMember]
        public string ResidualPower { get; set; }

        [DataMember]
        public bool HasExternalAttenuatorAnalogControl { get; set; }

        [DataMember]
        public bool SoftFailBeamSteering { get; set; }
    }
}
