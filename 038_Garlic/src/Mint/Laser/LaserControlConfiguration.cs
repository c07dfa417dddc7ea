using System.ComponentModel;
using System.Runtime.Serialization;

namespace Mint.Laser
{
    /// <summary>
    /// Which pump laser controller the device talks to, and where.
    /// </summary>
    [DataContract]
    public class LaserControlConfiguration
    {
        [DataMember]
        [Description("IP address of the laser controller")]
        public string Address { get; set; } = "";

        [DataMember]
        [Description("Type of the laser controller")]
        public LaserControllerType Type { get; set; }
    }
}
