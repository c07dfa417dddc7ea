using System.Runtime.Serialization;
using Mint.OpticalSystem;

namespace Mint.Services
{
    /// <summary>
    /// One motor's calculated target: Position in units, or in steps when IsPositionInSteps.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CalibrationCurvePointCalculationResult))]
    public class MotorPositionCalculationResult
    {
        public MotorPositionCalculationResult()
        {
        }

        public MotorPositionCalculationResult(MotorPositionDecidedByEnum decidedBy, double position)
        {
            DecidedBy = decidedBy;
            Position = position;
        }

        [DataMember]
        public MotorPositionDecidedByEnum DecidedBy { get; set; }

        [DataMember]
        public double Position { get; set; }

        [DataMember]
        public bool IsPositionInSteps { get; set; }

        /// <summary>
        /// Overwrite once the calculation has resolved all conflicts.
        /// </summary>
        [DataMember]
        public PositionConflictOption ConflictOption { get; set; } = PositionConflictOption.Overwrite;

        /// <summary>
        /// Order in which positions of one motor are applied; the highest is applied last.
        /// </summary>
        [DataMember]
        public int Priority { get; set; }
    }
}
