using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// What the reachable speed of a scan depends on.
    /// </summary>
    [DataContract]
    public class SmoothWavelengthSetterCalculatorParams
    {
        [DataMember]
        public string Interaction { get; set; }

        [DataMember]
        public double StartWavelength { get; set; }

        [DataMember]
        public double EndWavelength { get; set; }

        /// <summary>
        /// In motor steps.
        /// </summary>
        [DataMember]
        public int MaxMotorPositionError { get; set; }

        /// <summary>
        /// In nanometers per second, for each segment of the scan.
        /// </summary>
        [DataMember]
        public double MaxSpeedError { get; set; }

        [DataMember]
        public bool IgnoreSeparationConfiguration { get; set; }

        /// <summary>
        /// 0 lets the server choose the wavelength step.
        /// </summary>
        [DataMember]
        public double CustomWavelengthStepSize { get; set; }
    }
}
