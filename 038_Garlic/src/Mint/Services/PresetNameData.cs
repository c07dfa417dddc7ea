/*
 * Pairs a preset's GUID with the new name that IPresetsService.SetName gives it.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class PresetNameData
    {
        [DataMember]
        public string GUID { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
