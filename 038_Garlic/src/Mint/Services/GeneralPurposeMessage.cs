using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// An informational message from the server; the GUID tells one message from another.
    /// </summary>
    [DataContract]
    public class GeneralPurposeMessage
    {
        [DataMember]
        public string GUID { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
