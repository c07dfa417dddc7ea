/*
 * Lists the commits of the configuration history as ConfSourceControlCommitInfo entries; the list
 * starts empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class ConfSourceControlHistory
    {
        [DataMember]
        public List<ConfSourceControlCommitInfo> Commits { get; set; } = new List<ConfSourceControlCommitInfo>();
    }
}
