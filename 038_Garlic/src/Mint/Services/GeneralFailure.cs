using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A failure on the server side; the GUID tells one failure from another.
    /// </summary>
    [DataContract]
    public class GeneralFailure
    {
        [DataMember]
        public string GUID { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
