using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Abstractions
{
    [DataContract]
    public class IndexedShutterState : IndexedShutterMinimalState
    {
        [DataMember]
        public string Name { get; set; } = "";

        [DataMember]
        public bool IsHidden { get; set; }

        /// <summary>
        /// True while the shutter is held closed for the reasons in UntilNoticeCloseIDs.
        /// </summary>
        [DataMember]
        public bool IsClosedUntilNotice { get; set; }

        /// <summary>
        /// The state the shutter has once no reason holds it closed.
        /// </summary>
        [DataMember]
        public bool StateExceptUntilNotice { get; set; }

        /// <summary>
        /// Each ID is a reason, optionally followed by "_Timed_" and a wavelength or "none".
        /// </summary>
        [DataMember]
        public List<string> UntilNoticeCloseIDs { get; set; } = new List<string>();
    }
}
