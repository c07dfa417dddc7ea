/*
 * Pairs an interaction type name with a DoubleRange; both start non-null, as an empty string and a
 * new range.
 */
using Mint.Abstractions.Generic;
using PropertyChanged;
using System.Runtime.Serialization;

namespace LightComposer.OutputControl.ChannelSettings
{
    [AddINotifyPropertyChangedInterface]
    public class InteractionWithRange
    {
        [DataMember]
        public string Type { get; set; } = "";

        [DataMember]
        public DoubleRange Range { get; set; } = new DoubleRange();
    }
}
