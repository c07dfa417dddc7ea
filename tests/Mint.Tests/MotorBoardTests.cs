using System;
using System.Net;
using EthMotorBoard;
using EvmeVia.Hardware;
using Mint.Abstractions.Services;
using Mint.Hardware.EthMotorBoardV0;
using UdpLocatorV2;
using Xunit;

[Collection("UdpLocatorV2 port")]
public class MotorBoardTests
{
    static EthMotorBoardStandIn StartBoard(string name)
    {
        var board = new EthMotorBoardStandIn(name, "00:80:e1:00:00:01", "2.3.1");
        UdpServiceFinder.Port = board.DiscoveryPort;
        EthMotorBoardFinder.SearchAddress = IPAddress.Loopback;
        EthTopasBoard.Port = board.CommandPort;
        return board;
    }

    static EthMotorBoardPeerDescription FindSingleBoard()
    {
        return Assert.Single(UdpServiceFinder.Find(new EthMotorBoardPeerDescription(), EthMotorBoardFinder.FindPossibleBoardIPAddresses(), 500));
    }

    [Fact]
    public void BoardIsFoundAndRenamed()
    {
        using (var board = StartBoard("P21435_B_1"))
        {
            var found = FindSingleBoard();
            Assert.Equal("P21435_B_1", found.BoardName);
            Assert.Equal("00:80:e1:00:00:01", found.HardwareAddress);
            Assert.Equal(new Version(2, 3, 1), found.FirmwareVersionParsed);
            Assert.Equal(IPAddress.Loopback, found.Address);

            new EthTopasBoard(found.Address).SetBoardName("P21435_B_2");

            Assert.Equal("P21435_B_2", board.BoardName);
            Assert.Equal("P21435_B_2", FindSingleBoard().BoardName);
        }
    }

    [Fact]
    public void RefusedNameThrowsAndKeepsTheOldName()
    {
        using (var board = StartBoard("P21435_B_1"))
        {
            // A 40-character name is refused; the error's name appears in the exception message
            // and the board keeps its old name.
            var e = Assert.Throws<EthMotorBoardException>(() => new EthTopasBoard(IPAddress.Loopback).SetBoardName(new string('x', 40)));

            Assert.Contains(nameof(EthTopasBoardError.NAME_TOO_LONG), e.Message);
            Assert.Equal("P21435_B_1", board.BoardName);
        }
    }

    [Fact]
    public void BoardThatDoesNotAnswerThrows()
    {
        // No one listens on this free port, so the 200 ms write timeout ends the call, and the
        // exception wraps a TimeoutException.
        EthTopasBoard.Port = DiscoveryV2Tests.FreeUdpPort();
        var board = new EthTopasBoard(IPAddress.Loopback);
        board.Client.WriteTimeout = 200;

        var e = Assert.Throws<EthMotorBoardException>(() => board.SetBoardName("P21435_B_2"));

        Assert.IsType<TimeoutException>(e.InnerException);
    }

    [Fact]
    public void RepliesAreReadAsErrorCodeAndValue()
    {
        // A reply is an error code, a space and a value; trailing NUL characters are dropped from
        // the value.
        var ok = MessageResult<EthTopasBoardError>.Parse("0 P21435_B_2\0\0");
        Assert.True(ok.IsOk);
        Assert.Equal("P21435_B_2", ok.Value);

        // A reply holding only a code carries an empty value.
        var refused = MessageResult<EthTopasBoardError>.Parse("10");
        Assert.False(refused.IsOk);
        Assert.Equal(EthTopasBoardError.NAME_TOO_LONG, refused.Error);
        Assert.Equal("", refused.Value);

        // A code that is not a number throws FormatException.
        Assert.Throws<FormatException>(() => MessageResult<EthTopasBoardError>.Parse("TIMEOUT"));
    }

    [Fact]
    public void WithoutASearchAddressBoardsAreSoughtOnTheLocalNetworks()
    {
        // With no search address set, addresses come from the local networks, among them
        // loopback's broadcast address 127.255.255.255.
        EthMotorBoardFinder.SearchAddress = null;

        var addresses = EthMotorBoardFinder.FindPossibleBoardIPAddresses();

        Assert.Contains(IPAddress.Parse("127.255.255.255"), addresses);
    }
}
