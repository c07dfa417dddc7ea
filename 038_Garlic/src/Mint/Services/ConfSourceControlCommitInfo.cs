/*
 * Describes one commit of the configuration history by its Sha, its Message and its Date.
 */
using System;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class ConfSourceControlCommitInfo
    {
        [DataMember]
        public string Sha { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public DateTime Date { get; set; }
    }
}
