/*
 * Wraps a list of AmbientSensorData entries as one data contract; the list starts empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class AmbientSensorsData
    {
        [DataMember]
        public List<AmbientSensorData> Sensors { get; set; } = new List<AmbientSensorData>();
    }
}
