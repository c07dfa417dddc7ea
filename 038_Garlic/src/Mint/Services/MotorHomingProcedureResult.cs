using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The outcome of one homing run; LatchedPositionDifference is in steps.
    /// </summary>
    [DataContract]
    public class MotorHomingProcedureResult
    {
        [DataMember]
        public bool IsSuccessful { get; set; }

        [DataMember]
        public int LatchedPositionDifference { get; set; }
    }
}
