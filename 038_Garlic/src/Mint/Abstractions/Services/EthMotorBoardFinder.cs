using System.Collections.Generic;
using System.Net;
using UdpLocatorV2;

namespace Mint.Abstractions.Services
{
    public static class EthMotorBoardFinder
    {
        /// <summary>
        /// Where the board search goes; null: the broadcast address of each network of this
        /// computer.
        /// </summary>
        public static IPAddress SearchAddress { get; set; }

        public static List<IPAddress> FindPossibleBoardIPAddresses()
        {
            if (SearchAddress != null)
            {
                return new List<IPAddress> { SearchAddress };
            }
            return UdpServiceFinder.LocalBroadcastAddresses();
        }
    }
}
