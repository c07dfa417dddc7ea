using Newtonsoft.Json;
using System;
using System.Net;

namespace UdpLocatorV2
{
    /// <summary>
    /// What a peer tells about itself in its discovery reply. Address is not sent: the finder takes
    /// it from the reply's sender.
    /// </summary>
    public abstract class PeerDescription
    {
        /// <summary>
        /// The kind of peer; a request names the kind it looks for.
        /// </summary>
        public abstract string Identifier { get; }

        /// <summary>
        /// One per sender, so replies from the same sender arriving on several networks count once.
        /// </summary>
        public string SenderGUID { get; set; }

        public string PcName { get; set; }

        [JsonIgnore]
        public IPAddress Address { get; set; }

        [JsonIgnore]
        public bool IsSameComputer => string.Equals(PcName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public IPAddress AddressLoopBackIfSamePC => IsSameComputer ? IPAddress.Loopback : Address;
    }
}
