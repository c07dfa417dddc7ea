/*
 * Carries one device's identity, port and address values as a data contract, so serializers read
 * and write each marked field under the name in its attribute.
 */
using System.Runtime.Serialization;

namespace EvmeVia.Software.Networking
{
    [DataContract]
    public class DeviceLocationInformation
    {
        [DataMember(Name = "Identifier")]
        public string Identifier;

        [DataMember(Name = "SerialNumber")]
        public string SerialNumber;

        [DataMember(Name = "RestPort")]
        public int RestPort;

        [DataMember(Name = "CallerHasAccessRights")]
        public bool CallerHasAccessRights;

        [DataMember(Name = "WebPageAddress")]
        public string WebPageAddress;

        [DataMember(Name = "PublicApiRestUrl_Version0")]
        public string PublicApiRestUrl_Version0;

        [DataMember(Name = "SenderGUID")]
        public string SenderGUID;

        [DataMember(Name = "HardwareAddress")]
        public string HardwareAddress;

        [DataMember(Name = "Address")]
        public string Address;

        /// <summary>
        /// Without a DataMember attribute, data-contract serializers skip this field, so after
        /// deserialization it stays null until code sets it.
        /// </summary>
        public string EthernetInterfaceIpAddress;
    }
}
