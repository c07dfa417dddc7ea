using System.Collections.Generic;
using UdpLocatorV2;

namespace Mint.Services
{
    public static class MintServicesClientHelpers
    {
        private const int LocateTimeout = 1000;

        /// <summary>
        /// The device servers that answer on the networks of this computer, its own included.
        /// </summary>
        public static List<Topas4LocatorPeerDescription> LocateDevices()
        {
            return UdpServiceFinder.Find(new Topas4LocatorPeerDescription(), UdpServiceFinder.LocalBroadcastAddresses(), LocateTimeout);
        }
    }
}
