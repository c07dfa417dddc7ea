/*
 * Carries the device's identity (serial number, model, nickname), the server's name and version,
 * and UpTimeInSeconds, an int of whole seconds, so three days read 259200.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class GeneralInformationData
    {
        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string DeviceModel { get; set; }

        [DataMember]
        public string Nickname { get; set; }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public string ServerVersion { get; set; }

        [DataMember]
        public int UpTimeInSeconds { get; set; }
    }
}
