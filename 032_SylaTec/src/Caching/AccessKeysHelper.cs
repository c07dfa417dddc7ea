using Newtonsoft.Json;
using System;
using System.IO;

namespace Caching
{
    /// <summary>
    /// Reads the access keys stored for each system, one "systemId.json" file per system.
    /// </summary>
    public class AccessKeysHelper
    {
        public static string KeysDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaTec", "AccessKeys");

        class AccessKeys
        {
            public SystemBasicInfo Reading { get; set; }
            public string FuncsPass { get; set; }
        }

        AccessKeys Read(string systemId)
        {
            var file = Path.Combine(KeysDirectory, systemId + ".json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<AccessKeys>(File.ReadAllText(file)) : null;
        }

        /// <summary>
        /// Returns null when no keys are stored for the system.
        /// </summary>
        public SystemBasicInfo GetAccessUrlsForReading(string systemId)
        {
            var urls = Read(systemId)?.Reading;
            if (urls != null)
            {
                urls.SystemId = systemId;
            }
            return urls;
        }

        public string GetAccessPassForFuncs(string systemId)
        {
            return Read(systemId)?.FuncsPass;
        }
    }
}
