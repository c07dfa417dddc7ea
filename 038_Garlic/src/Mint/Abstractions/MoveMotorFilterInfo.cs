using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Abstractions
{
    /// <summary>
    /// While IsFilterEnabled, recalling a saved position moves only the motors whose filter says
    /// Move.
    /// </summary>
    [DataContract]
    public class MoveMotorFilterInfo
    {
        [DataMember]
        public bool IsFilterEnabled { get; set; }

        [DataMember]
        public List<MoveMotorOrNotFilter> MoveMotorOrNotFilters { get; set; } = new List<MoveMotorOrNotFilter>();
    }
}
