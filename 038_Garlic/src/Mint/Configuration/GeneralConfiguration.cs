/*
 * Keeps the device's serial number, model and nickname as serializable strings; each starts as an
 * empty string, so a freshly made instance holds no null.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Mint.Configuration
{
    /// <summary>
    /// The device's identity.
    /// </summary>
    [DataContract]
    public class GeneralConfiguration
    {
        [DataMember]
        [Description("Serial number of the device")]
        public string SerialNumber { get; set; } = "";

        [DataMember]
        [Description("Device model, one of OPADeviceModels.Models")]
        public string DeviceModel { get; set; } = "";

        [DataMember]
        [Description("Name the user gave the device")]
        public string Nickname { get; set; } = "";
    }
}
