using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// One power meter reading, with the interaction that was output when it was taken.
    /// </summary>
    [DataContract]
    public class MeasuredOutputValue
    {
        [DataMember]
        public double Value { get; set; }

        /// <summary>
        /// False while the meter cannot measure, for example while the shutter is closed.
        /// </summary>
        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public string Interaction { get; set; }

        /// <summary>
        /// The reading as a percentage of the value expected for the current output.
        /// </summary>
        [DataMember]
        public double AsExpectedValueInPercents { get; set; }
    }
}
