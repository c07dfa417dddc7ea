/*
 * Exercises UDP discovery on loopback. A UdpServiceSender answers each search with a description
 * built for the caller, and UdpServiceFinder.Find sends to the given addresses and collects the
 * replies until its timeout. The finder's port and the sender's listen address are static, so each
 * test first takes a fresh free port. The collection attribute keeps these tests from running
 * alongside others that share those statics.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Mint.Abstractions.Services;
using Mint.Services;
using UdpLocatorV2;
using Xunit;

[Collection("UdpLocatorV2 port")]
public class DiscoveryV2Tests
{
    /// <summary>
    /// Binding to port 0 lets the system choose a free loopback port; the probe is released at
    /// once, so the port is only likely to stay free.
    /// </summary>
    internal static int FreeUdpPort()
    {
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }

    static UdpServiceSender StartSender(string serialNumber, int restPort)
    {
        // Both statics are set before the sender is constructed.
        UdpServiceFinder.Port = FreeUdpPort();
        UdpServiceSender.ListenAddress = IPAddress.Loopback;
        return new UdpServiceSender(caller => new Topas4LocatorPeerDescription
        {
            SerialNumber = serialNumber + "@" + caller.Address,
            RestPort = restPort
        });
    }

    [Fact]
    public void SenderIsFoundWithItsSerialNumberAndPort()
    {
        using (StartSender("P21435", 8004))
        {
            var peer = Assert.Single(UdpServiceFinder.Find(new Topas4LocatorPeerDescription(), new[] { IPAddress.Loopback }, 500));

            Assert.Equal("P21435@127.0.0.1", peer.SerialNumber);
            Assert.Equal(8004, peer.RestPort);
            Assert.Equal(IPAddress.Loopback, peer.Address);
            Assert.True(peer.IsSameComputer);
            Assert.Equal(IPAddress.Loopback, peer.AddressLoopBackIfSamePC);
        }
    }

    [Fact]
    public void SenderAskedTwiceIsListedOnceAndOtherKindsAreNotAnswered()
    {
        using (StartSender("P21435", 8004))
        {
            // Loopback is asked twice but the answering peer is listed only once; a search for
            // motor boards gets no answer from this sender.
            Assert.Single(UdpServiceFinder.Find(new Topas4LocatorPeerDescription(), new[] { IPAddress.Loopback, IPAddress.Loopback }, 500));
            Assert.Empty(UdpServiceFinder.Find(new EthMotorBoardPeerDescription(), new[] { IPAddress.Loopback }, 300));
        }
    }

    [Fact]
    public void NothingAnswersWithinTheTimeout()
    {
        UdpServiceFinder.Port = FreeUdpPort();
        var clock = Stopwatch.StartNew();

        Assert.Empty(UdpServiceFinder.Find(new Topas4LocatorPeerDescription(), new[] { IPAddress.Loopback }, 300));
        // With no sender, Find returns empty only after about its 300 ms timeout; the bounds leave
        // slack for timers.
        Assert.InRange(clock.ElapsedMilliseconds, 250, 3000);
    }
}
