using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class SmoothWavelengthSetterParams : SmoothWavelengthSetterCalculatorParams
    {
        [DataMember]
        public double NanometersPerSeconds { get; set; }

        /// <summary>
        /// How many times the scan goes from start to end and back.
        /// </summary>
        [DataMember]
        public int Repeats { get; set; }

        [DataMember]
        public bool CollectMotorPositionsDebugInfo { get; set; }
    }
}
