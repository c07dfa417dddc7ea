using Mint.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mint.Services
{
    public static class ConfigurationSystemServiceExtensions
    {
        /// <summary>
        /// Looks the configuration up among all configurations the service holds, without making
        /// it active. False when no configuration has this GUID.
        /// </summary>
        public static bool TryGetValue<T>(this IConfigurationSystemService service, string guid, out T value) where T : class, IConfigurationManagerClient<T>
        {
            string json;
            using (var reader = new StreamReader(service.AvailableConfigurations()))
            {
                json = reader.ReadToEnd();
            }
            var configurations = JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
            value = configurations.FirstOrDefault(c => c != null && c.GUID == guid);
            return value != null;
        }
    }
}
