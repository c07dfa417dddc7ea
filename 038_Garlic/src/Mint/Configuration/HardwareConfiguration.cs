using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Mint.Configuration
{
    /// <summary>
    /// The motors and motor boards of a device. A motor of a derived configuration type is
    /// written with its "$type", so it loads back as that type.
    /// </summary>
    [DataContract]
    public class HardwareConfiguration
    {
        [DataMember]
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<MotorConfiguration> Motors { get; set; } = new List<MotorConfiguration>();

        [DataMember]
        public List<MotorBoardConfiguration> MotorBoards { get; set; } = new List<MotorBoardConfiguration>();

        /// <summary>
        /// Renumbers the board oldIndex and moves its motors with it.
        /// </summary>
        public void ChangeMotorBoardIndex(int oldIndex, int newIndex)
        {
            foreach (var board in MotorBoards.Where(d => d.Index == oldIndex))
                board.Index = newIndex;
            foreach (var motor in Motors.Where(d => d.MotorBoardIndex == oldIndex))
                motor.MotorBoardIndex = newIndex;
        }
    }
}
