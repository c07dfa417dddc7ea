using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// What setting Output with Interaction takes: each motor's position (by motor index), the
    /// messages to show, and the wavelength after each optical device; or, when IsSuccess is
    /// false, why it can't be set (Message).
    /// </summary>
    [DataContract]
    public class WavelengthCalculationResult
    {
        public WavelengthCalculationResult()
        {
        }

        public WavelengthCalculationResult(string message, bool isSuccess)
        {
            Message = message;
            IsSuccess = isSuccess;
        }

        [DataMember]
        public bool IsSuccess { get; set; }

        [DataMember]
        public string Message { get; set; } = "";

        [DataMember]
        public string Interaction { get; set; } = "";

        [DataMember]
        public double Output { get; set; } = double.NaN;

        [DataMember]
        public bool IsForIndirectUseOnly { get; set; }

        [DataMember]
        public Dictionary<int, MotorPositionCalculationResult> MotorPositions { get; set; } = new Dictionary<int, MotorPositionCalculationResult>();

        [DataMember]
        public List<MessageData> Messages { get; set; } = new List<MessageData>();

        /// <summary>
        /// Wavelength leaving each optical device, by device index.
        /// </summary>
        [DataMember]
        public Dictionary<int, double> OpticalDeviceOutputs { get; set; } = new Dictionary<int, double>();
    }
}
