using PropertyChanged;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LightComposer.OutputControl.ChannelSettings
{
    [AddINotifyPropertyChangedInterface]
    public class OutputBeamStabilizationSettings
    {
        /// <summary>
        /// Stabilization is on by default.
        /// </summary>
        [DataMember]
        public bool IsEnabled { get; set; } = true;

        [DataMember]
        public bool SetDefaultPP { get; set; }

        [DataMember]
        public bool UsePerOutputGuesses { get; set; }


        /// <summary>
        /// Adding or removing items raises no notification; only assigning a new list does.
        /// </summary>
        [DataMember]
        public List<InteractionWithRange> ValidRanges { get; set; } = new List<InteractionWithRange>();
    }
}
