using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A commit with what it changed, or the difference between two states of the configuration.
    /// </summary>
    [DataContract]
    public class ConfSourceControlCommitFullInfo : ConfSourceControlCommitInfo
    {
        /// <summary>
        /// Paths relative to the configuration folder.
        /// </summary>
        [DataMember]
        public List<string> ChangedFiles { get; set; } = new List<string>();

        /// <summary>
        /// The changes as a unified diff.
        /// </summary>
        [DataMember]
        public string Patch { get; set; }
    }
}
