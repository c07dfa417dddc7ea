using Newtonsoft.Json;
using System;
using UdpLocatorV2;

namespace Mint.Abstractions.Services
{
    /// <summary>
    /// A motor board's discovery reply. Versions come as text, for example "1.4.2".
    /// </summary>
    public class EthMotorBoardPeerDescription : PeerDescription, IEthMotorBoardPeerDescription
    {
        public override string Identifier => "EthMotorBoard";

        public string HardwareAddress { get; set; }

        public string BoardName { get; set; }

        public bool IsInBootloaderMode { get; set; }

        public string FirmwareVersion { get; set; }

        public string BootloaderVersion { get; set; }

        /// <summary>
        /// Null when the board sent no version or one that does not parse.
        /// </summary>
        [JsonIgnore]
        public Version FirmwareVersionParsed => Version.TryParse(FirmwareVersion, out var version) ? version : null;

        [JsonIgnore]
        public Version BootloaderVersionParsed => Version.TryParse(BootloaderVersion, out var version) ? version : null;
    }
}
