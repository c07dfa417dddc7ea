/*
 * Holds one power meter's state: its index, name, units, access level and purpose, its latest
 * readings as MeasuredOutputValue, and its warning and latch flags.
 */
using Mint.Sensing;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class PowerMeterData
    {
        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Units { get; set; }

        [DataMember]
        public int RequiredAccessLevel { get; set; }

        [DataMember]
        public PowerMeterPurposeEnum Purpose { get; set; }

        [DataMember]
        public bool IsReferenceOnly { get; set; }

        [DataMember]
        public bool IsTooLowWarningActive { get; set; }

        /// <summary>
        /// Both readings start as new empty values for objects built in code, so they are non-null
        /// before a first measurement; serializers that skip initializers leave absent ones null.
        /// </summary>
        [DataMember]
        public MeasuredOutputValue LastMeasured { get; set; } = new MeasuredOutputValue();

        [DataMember]
        public MeasuredOutputValue LastValidMeasured { get; set; } = new MeasuredOutputValue();

        /// <summary>
        /// While true, LastValidMeasured holds the last valid reading for display when
        /// LastMeasured is not valid.
        /// </summary>
        [DataMember]
        public bool IsLastValidLatched { get; set; }
    }
}
