using System.Runtime.Serialization;

namespace Mint.Abstractions
{
    /// <summary>
    /// Open or closed state of the shutter with the given index; index 0 is the main shutter.
    /// </summary>
    [DataContract]
    public class IndexedShutterMinimalState
    {
        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public bool IsShutterOpen { get; set; }
    }
}
