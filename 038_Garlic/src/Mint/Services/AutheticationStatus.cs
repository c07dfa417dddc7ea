using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Progress of the authentication by interlock that the caller started.
    /// </summary>
    [DataContract]
    public class AutheticationStatus
    {
        [DataMember]
        public bool IsAuthenticationInProgress { get; set; }

        /// <summary>
        /// From 0 to 100, rising as the user presses the interlock button.
        /// </summary>
        [DataMember]
        public double AuthenticationProgressPercent { get; set; }

        [DataMember]
        public bool CallerHasAccess { get; set; }
    }
}
