using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The full state of every motor of a device.
    /// </summary>
    [DataContract]
    public class MotorsData
    {
        [DataMember]
        public List<MotorData> Motors { get; set; } = new List<MotorData>();
    }
}
