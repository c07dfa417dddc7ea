using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A motor position read from a calibration curve of an interaction.
    /// </summary>
    [DataContract]
    public class CalibrationCurvePointCalculationResult : MotorPositionCalculationResult
    {
        public CalibrationCurvePointCalculationResult()
        {
        }

        public CalibrationCurvePointCalculationResult(MotorPositionDecidedByEnum decidedBy, double position, string interaction, int deviceIndex)
            : base(decidedBy, position)
        {
            Interaction = interaction;
            DeviceIndex = deviceIndex;
        }

        /// <summary>
        /// Type of the interaction whose curve gave the position.
        /// </summary>
        [DataMember]
        public string Interaction { get; set; }

        /// <summary>
        /// Index of the optical device holding that interaction.
        /// </summary>
        [DataMember]
        public int DeviceIndex { get; set; }
    }
}
