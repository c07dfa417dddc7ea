using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Name and GUID of one stored configuration.
    /// </summary>
    [DataContract]
    public class SimpleConfigurationInfo
    {
        [DataMember]
        public string Name { get; set; } = "";

        [DataMember]
        public string GUID { get; set; } = "";
    }
}
