/*
 * Describes a device server in discovery replies; LocateDevices reads answers into this type, and
 * its Identifier must match both request and reply.
 */
using System.Collections.Generic;
using UdpLocatorV2;

namespace Mint.Services
{
    public class Topas4LocatorPeerDescription : PeerDescription
    {
        public override string Identifier { get; } = "Topas4";

        public string SerialNumber { get; set; }

        public int RestPort { get; set; }

        public List<MotorBoardDescriptionForLocator> MotorBoards { get; set; } =
            new List<MotorBoardDescriptionForLocator>();
    }
}
