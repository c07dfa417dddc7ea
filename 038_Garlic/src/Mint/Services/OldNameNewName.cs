/*
 * Carries a rename as a pair: the current name and the name to replace it.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class OldNameNewName
    {
        [DataMember]
        public string OldName { get; set; }

        [DataMember]
        public string NewName { get; set; }
    }
}
