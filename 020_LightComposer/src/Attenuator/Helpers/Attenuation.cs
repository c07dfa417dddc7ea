/*
 * Describes the nested shape of feature data: AvailableFeatures holds OptionalFeatures, which
 * holds an Attenuation whose list gives each attenuator's type and whether it is the master.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LightComposer.Attenuator.Helpers
{
  public class Attenuation
  {
        [DataMember]
        public List<AvailableAttenuators> AvailableAttenuators { get; set; }
  }

    public class AvailableAttenuators
    {
        [DataMember]
        public bool IsMaster { get; set; }
        [DataMember]
        public string Type { get; set; }
    }

    public class OptionalFeatures
    {
        [DataMember]
        public Attenuation Attenuation { get; set; }
    }

    public class AvailableFeatures
    {
        [DataMember]
        public OptionalFeatures OptionalFeatures { get; set; }
    }
}
