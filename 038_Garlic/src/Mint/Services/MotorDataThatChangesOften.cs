using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The part of a motor's state that changes while it moves, sent often and kept small.
    /// </summary>
    [DataContract]
    public class MotorDataThatChangesOften
    {
        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public int TargetPosition { get; set; }

        [DataMember]
        public double TargetPositionInUnits { get; set; }

        [DataMember]
        public double TargetPositionInSuperUnits { get; set; }

        [DataMember]
        public int ActualPosition { get; set; }

        [DataMember]
        public double ActualPositionInUnits { get; set; }

        [DataMember]
        public bool IsLeftSwitchPressed { get; set; }

        [DataMember]
        public bool IsRightSwitchPressed { get; set; }

        [DataMember]
        public bool IsHoming { get; set; }
    }
}
