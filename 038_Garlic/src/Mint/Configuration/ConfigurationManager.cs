using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Mint.Configuration
{
    /// <summary>
    /// The stored configurations of one kind, as the server keeps them in one file, and the GUID
    /// of the active one.
    /// </summary>
    [DataContract]
    public class ConfigurationManager<T> where T : IConfigurationManagerClient<T>
    {
        [DataMember]
        public string ActiveConfigurationGUID { get; set; } = "";

        [DataMember]
        private List<T> Configurations { get; set; } = new List<T>();

        /// <summary>
        /// A new list of the stored configurations themselves, in stored order.
        /// </summary>
        public List<T> GetConfigurations()
        {
            return Configurations.ToList();
        }
    }
}
