using System.Runtime.Serialization;

namespace Mint.Configuration
{
    /// <summary>
    /// A motor board; motors refer to it by Index.
    /// </summary>
    [DataContract]
    public class MotorBoardConfiguration
    {
        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public string Address { get; set; } = "";
    }
}
