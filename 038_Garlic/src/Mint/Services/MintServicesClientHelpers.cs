using System.Collections.Generic;
using System.Net;
using UdpLocatorV2;

namespace Mint.Services
{
    public static class MintServicesClientHelpers
    {
        private const int LocateTimeout = 1000;

        /// <summary>
        /// The addresses LocateDevices asks; null asks the broadcast address of each network of this
        /// computer.
        /// </summary>
        public static List<IPAddress> SearchAddresses { get; set; }

        /// <summary>
        /// The device servers that answer on the networks of this computer, its own included.
        /// </summary>
        public static List<Topas4LocatorPeerDescription> LocateDevices()
        {
            return UdpServiceFinder.Find(new Topas4LocatorPeerDescription(), SearchAddresses ?? UdpServiceFinder.LocalBroadcastAddresses(), LocateTimeout);
        }
    }
}
