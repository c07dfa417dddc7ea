using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// State of one power lock, which keeps the power read by the power meter PowerMeterIndex at
    /// Setpoint while IsActive.
    /// </summary>
    [DataContract]
    public class PowerFeedbackData
    {
        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public int PowerMeterIndex { get; set; }

        [DataMember]
        public double Setpoint { get; set; }

        [DataMember]
        public bool HasValidSetpoint { get; set; }

        [DataMember]
        public bool IsActive { get; set; }
    }
}
