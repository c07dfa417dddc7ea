using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A raw text command for the motor board with the given index.
    /// </summary>
    [DataContract]
    public class PassTroughCommand
    {
        [DataMember]
        public int BoardIndex { get; set; }

        [DataMember]
        public string Command { get; set; }
    }
}
