/*
 * Reports only whether a scan is running; GetStatus returns it.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class SmoothWavelengthSetterStatus
    {
        [DataMember]
        public bool IsRunning { get; set; }
    }
}
