using Mint.OpticalSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garlic
{
    /// <summary>
    /// Makes one device out of a file's text. A file can hold one device or a whole configuration
    /// of them; a file of another kind gives no device, and the caller reads it as a configuration.
    /// </summary>
    public class DeviceLotMaker
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new EditorViewModel.DeviceTypesBinder() };

        public OpticalDevice LotTheDevice(string text)
        {
            return IsSingle(text, nameof(OpticalDevice.Interactions)) ? JsonConvert.DeserializeObject<OpticalDevice>(text, Settings) : null;
        }

        public SeparationDevice LotTheSeparationDevice(string text)
        {
            return IsSingle(text, nameof(SeparationDevice.Messengers)) ? JsonConvert.DeserializeObject<SeparationDevice>(text, Settings) : null;
        }

        /// <summary>
        /// A single device is a JSON object with the list only a device has.
        /// </summary>
        private static bool IsSingle(string text, string deviceOnlyMember)
        {
            try
            {
                return JToken.Parse(text) is JObject json && json[deviceOnlyMember] != null;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
