using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// One configuration file as it was in one commit; the path is relative to the configuration
    /// folder.
    /// </summary>
    [DataContract]
    public class ConfSourceControlFileID
    {
        [DataMember]
        public string CommitSha { get; set; }

        [DataMember]
        public string FilePath { get; set; }
    }
}
