using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A client granted access, known by its PC name or, when it has none, by its IP address.
    /// </summary>
    [DataContract]
    public class AuthenticatedUser
    {
        [DataMember]
        public string PCName { get; set; }

        [DataMember]
        public string IP { get; set; }
    }
}
