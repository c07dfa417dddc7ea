// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the configurations of one kind (optical, separation or sensing) as it keeps them
// in one file of its Settings folder, in the shape of Mint's ConfigurationManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mint.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceServer
{
    public class ConfigurationStore<T> where T : class, IConfigurationManagerClient<T>
    {
        private readonly string path;

        public List<T> Configurations { get; } = new List<T>();

        public string ActiveGuid { get; private set; } = "";

        public T Active => Configurations.FirstOrDefault(d => d.GUID == ActiveGuid);

        /// <summary>
        /// Raised once the file is written.
        /// </summary>
        public event EventHandler Saved;

        /// <summary>
        /// No configurations, saved to path once changed.
        /// </summary>
        public ConfigurationStore(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// A missing file gives no configurations; a file that does not read throws.
        /// </summary>
        public static ConfigurationStore<T> Read(string path)
        {
            var store = new ConfigurationStore<T>(path);
            var manager = File.Exists(path) ? JsonConvert.DeserializeObject<ConfigurationManager<T>>(File.ReadAllText(path)) : null;
            if (manager != null)
            {
                store.Configurations.AddRange(manager.GetConfigurations().Where(d => d != null));
                store.ActiveGuid = manager.ActiveConfigurationGUID ?? "";
            }
            return store;
        }

        public T Find(string guid)
        {
            var configuration = Configurations.FirstOrDefault(d => d.GUID == guid);
            if (configuration == null)
                throw new RefusedException("No configuration has GUID " + guid + ".");
            return configuration;
        }

        /// <summary>
        /// The configuration takes the place of the one with its GUID, or is added at the end.
        /// </summary>
        public void Put(T configuration)
        {
            var index = Configurations.FindIndex(d => d.GUID == configuration.GUID);
            if (index >= 0)
                Configurations[index] = configuration;
            else
                Configurations.Add(configuration);
            Save();
        }

        /// <summary>
        /// The active one is replaced by the configuration, which becomes active under its own
        /// GUID.
        /// </summary>
        public void ReplaceActive(T configuration)
        {
            Configurations.RemoveAll(d => d.GUID == configuration.GUID && d.GUID != ActiveGuid);
            var index = Configurations.FindIndex(d => d.GUID == ActiveGuid);
            if (index >= 0)
                Configurations[index] = configuration;
            else
                Configurations.Add(configuration);
            ActiveGuid = configuration.GUID;
            Save();
        }

        public void SetActive(string guid)
        {
            ActiveGuid = Find(guid).GUID;
            Save();
        }

        /// <summary>
        /// Deleting the active configuration makes the first one left active.
        /// </summary>
        public bool Delete(string guid)
        {
            if (Configurations.RemoveAll(d => d.GUID == guid) == 0)
                return false;
            if (ActiveGuid == guid)
                ActiveGuid = Configurations.FirstOrDefault()?.GUID ?? "";
            Save();
            return true;
        }

        public static T Parse(Stream stream)
        {
            var configuration = JsonConvert.DeserializeObject<T>(new StreamReader(stream).ReadToEnd());
            if (configuration == null)
                throw new RefusedException("The upload holds no configuration.");
            return configuration;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var manager = new JObject
            {
                [nameof(ConfigurationManager<T>.ActiveConfigurationGUID)] = ActiveGuid,
                ["Configurations"] = JArray.FromObject(Configurations),
            };
            File.WriteAllText(path, manager.ToString(Formatting.Indented));
            Saved?.Invoke(this, EventArgs.Empty);
        }
    }
}
