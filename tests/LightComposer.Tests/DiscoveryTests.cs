/*
 * Checks that a LightComposer answering UDP discovery on loopback reports its serial number, REST
 * port, and whether the caller may control it. The sender builds each answer from the caller's
 * address through RemoteControl's PUT check, and a loopback caller passes that check.
 */
using System.Net;
using LightComposer;
using LightComposer.Configuration;
using LightComposer.Device.Helpers.ExternalProcesses;
using UdpLocatorV2;
using Xunit;

[Collection("Device servers")]
public class DiscoveryTests
{
    [Fact]
    public void LightComposerIsFoundWithItsSerialNumberPortAndRights()
    {
        // The sender listens on loopback only, where the finder below searches.
        UdpServiceSender.ListenAddress = IPAddress.Loopback;
        var remoteControl = new RemoteControl { MainConfiguration = new ExtendedOPAConfiguration { RestServicesPort = 35121 } };

        using (new UdpServiceSender(caller => new LightComposerPeerDescription
        {
            SerialNumber = "LC200",
            RestPort = remoteControl.MainConfiguration.RestServicesPort,
            CallerHasAccessRights = remoteControl.CheckAllowRemoteControl(caller.Address.ToString(), "PUT")
        }))
        {
            // The finder queries loopback with a limit of 500, and exactly one peer must answer.
            var peer = Assert.Single(UdpServiceFinder.Find(new LightComposerPeerDescription(), new[] { IPAddress.Loopback }, 500));

            Assert.Equal("LightComposer", peer.Identifier);
            Assert.Equal("LC200", peer.SerialNumber);
            Assert.Equal(35121, peer.RestPort);
            Assert.True(peer.CallerHasAccessRights);
        }
    }
}
