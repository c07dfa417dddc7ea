/*
 * Serializable list of per-shutter states, empty by default rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Abstractions
{
    [DataContract]
    public class ShutterInterlockState
    {
        [DataMember]
        public List<IndexedShutterState> Shutters { get; set; } = new List<IndexedShutterState>();
    }
}
