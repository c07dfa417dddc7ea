using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// One pushed state change: the Id tells what changed and which type Data holds.
    /// </summary>
    [DataContract]
    public class PushStateChangedMessage
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public JToken Data { get; set; }
    }
}
