/*
 * Returned by the maximal speed calculation: the speed and a message on what limits it.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class SmoothWavelengthSetterMaxSpeedCalculationResult
    {
        /// <summary>
        /// In nanometers per second.
        /// </summary>
        [DataMember]
        public double MaxSpeed { get; set; }

        [DataMember]
        public string LimitingFactorErrorMessage { get; set; }
    }
}
