using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Which commit to restore the configuration to, and whether all of it or only the listed
    /// files.
    /// </summary>
    [DataContract]
    public class ConfigurationRestoreSettings
    {
        [DataMember]
        public string CommitSha { get; set; }

        [DataMember]
        public bool RestoreAllFiles { get; set; }

        /// <summary>
        /// Paths relative to the configuration folder; used when RestoreAllFiles is false.
        /// </summary>
        [DataMember]
        public List<string> FilesToRestore { get; set; } = new List<string>();
    }
}
