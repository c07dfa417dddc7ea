/*
 * Small payloads that each carry one required value: a wavelength, a GDD, a power, or a range with
 * an emptiness flag. Every property is marked required for both DataContract serialization and
 * Newtonsoft.Json. As a result, a payload that omits a field fails to deserialize instead of
 * silently reading as 0 or false.
 */
using System.Runtime.Serialization;


namespace LightComposer.ExternalIntefaces
{
    [DataContract]
    public class WavelengthData
    {
        [DataMember(IsRequired = true)]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public double Wavelength { get; set; }
    }
    [DataContract]
    public class DispersionData
    {
        [DataMember(IsRequired = true)]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public double GDD { get; set; }
    }
    [DataContract]
    public class PowerData
    {
        [DataMember(IsRequired = true)]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public double Power { get; set; }
    }
    [DataContract]
    public class RangeData
    {
        [DataMember(IsRequired = true)]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public double Min { get; set; }
        [DataMember(IsRequired = true)]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public double Max { get; set; }
        /// <summary>
        /// IsEmpty is its own required flag and is not computed from Min and Max, so a sender must
        /// set it to match the bounds it sends.
        /// </summary>
        [DataMember(IsRequired = true)]
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public bool IsEmpty { get; set; }
    }
}
