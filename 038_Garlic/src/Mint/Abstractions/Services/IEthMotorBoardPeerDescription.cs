/*
 * Contracts that describe a motor board on the network: its address, bootloader mode and parsed
 * versions for firmware updates, plus board identity, sender and host details.
 */
using System.Net;

namespace Mint.Abstractions.Services
{
    public interface IDeviceLocationForFWUpdate
    {
        bool IsInBootloaderMode { get; }
        IPAddress Address { get; }

        System.Version FirmwareVersionParsed { get; }
        System.Version BootloaderVersionParsed { get; }
    }

    /// <summary>
    /// The repeated base members hide the inherited ones; one public property per name in an
    /// implementing class satisfies both.
    /// </summary>
    interface IEthMotorBoardPeerDescription : IDeviceLocationForFWUpdate
    {
        string HardwareAddress { get; }
        string BoardName { get; }
        bool IsInBootloaderMode { get; }

        string SenderGUID { get; }
         IPAddress Address { get; }

        string PcName { get; }

        bool IsSameComputer { get; }
         IPAddress AddressLoopBackIfSamePC { get; }

        System.Version FirmwareVersionParsed { get; }
        System.Version BootloaderVersionParsed { get; }
    }
}
