/*
 * Groups serializable beam-stabilization options: an enable flag that defaults to true, two
 * further flags and a list of per-interaction ranges.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace LightComposer.OutputControl.ChannelSettings
{
    public class OutputBeamStabilizationSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public bool IsEnabled { get; set; } = true;

        [DataMember]
        public bool SetDefaultPP { get; set; }

        [DataMember]
        public bool UsePerOutputGuesses { get; set; }


        /// <summary>
        /// Starts as an empty list, so callers can add ranges without a null check.
        /// </summary>
        [DataMember]
        public List<InteractionWithRange> ValidRanges { get; set; } = new List<InteractionWithRange>();
    }
}
