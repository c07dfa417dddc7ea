using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The state changes the server pushes at once, in the order they happened.
    /// </summary>
    [DataContract]
    public class PushStateChangedPayload
    {
        [DataMember]
        public List<PushStateChangedMessage> Messages { get; set; } = new List<PushStateChangedMessage>();
    }
}
