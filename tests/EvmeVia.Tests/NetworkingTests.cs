/*
 * Runs the device clients against loopback peers that the tests start themselves. The peers run on
 * background threads, bind port 0 so the system picks a free port, and build their answers from
 * what they received, so each test can check the round trip as well as the error text and time the
 * clients report. ConvertersTests checks the CRC-8 and byte conversions with fixed inputs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvmeVia.Software;
using EvmeVia.Software.Networking;
using Xunit;

public class NetworkingTests
{
    /// <summary>
    /// Background threads stop a peer still blocked in Accept, Read or Receive from keeping the
    /// test process alive.
    /// </summary>
    static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

    /// <summary>
    /// Returns the port of a listener whose thread accepts connections one after another and serves
    /// the given number of requests on each before closing it. A null answer makes it read again
    /// instead of replying, so the client waits as it would on a silent device.
    /// </summary>
    static int Serve(Func<string, string> answer, int connections, int requests = 1)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Run(() =>
        {
            for (int i = 0; i < connections; i++)
                using (var c = listener.AcceptTcpClient())
                for (int r = 0; r < requests; r++)
                {
                    var s = c.GetStream();
                    var b = new byte[256];
                    var reply = answer(Encoding.ASCII.GetString(b, 0, s.Read(b, 0, b.Length)));
                    if (reply == null) s.Read(b, 0, b.Length);
                    else s.Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                }
            listener.Stop();
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public void TcpCommandGetsReply()
    {
        // The server closes each connection after one request, so the second call passes only if
        // the client opens a new connection for it.
        using (var c = new TcpDeviceClient("127.0.0.1", Serve(cmd => "OK:" + cmd, 2)))
        {
            Assert.True(c.SendAndReceive("GET_STATUS", out _, out var text));
            Assert.Equal("OK:GET_STATUS", text);
            // The server echoes the command as it arrived, so this CR LF is what the client sent.
            // The reply fills the start of the 32-byte buffer and zeros follow, which TrimEnd
            // removes.
            Assert.True(c.SendAndReceiveBytes("GET_STATUS", out _, out var bytes, 32));
            Assert.Equal(32, bytes.Length);
            Assert.Equal("OK:GET_STATUS\r\n", Encoding.ASCII.GetString(bytes).TrimEnd('\0'));
        }
    }

    [Fact]
    public void TcpReusedClientServesTheNextCall()
    {
        // With false as the third argument, one connection serving two requests is enough, so both
        // calls must share that connection.
        using (var c = new TcpDeviceClient("127.0.0.1", Serve(cmd => "OK:" + cmd, 1, 2), false))
        {
            Assert.True(c.SendAndReceive("A", out _, out _));
            Assert.True(c.SendAndReceive("B", out _, out var text));
            Assert.Equal("OK:B", text);
        }
    }

    [Fact]
    public void TcpClosedPortAndSilentDeviceFail()
    {
        // Binding port 0 and stopping at once gives a port with no listener, so the connection is
        // refused.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int closed = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using (var c = new TcpDeviceClient("127.0.0.1", closed))
        {
            Assert.False(c.SendAndReceive("X", out _, out var text));
            Assert.StartsWith("SocketException", text);
            Assert.False(c.SendAndReceiveBytes("X", out _, out _));
        }
        // With a 300 read timeout against a silent device, the failed call must report a time
        // between 250 and 3000.
        using (var c = new TcpDeviceClient("127.0.0.1", Serve(cmd => null, 1)) { ReadTimeout = 300 })
        {
            Assert.False(c.SendAndReceive("X", out var time, out var text));
            Assert.StartsWith("TCP InnerSocketException", text);
            Assert.InRange(time, 250, 3000);
        }
    }

    [Fact]
    public void UdpDatagramGetsReply()
    {
        using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            Run(() =>
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                var reply = Encoding.ASCII.GetBytes("ACK " + Encoding.ASCII.GetString(peer.Receive(ref ep)));
                peer.Send(reply, reply.Length, ep);
            });
            var c = new UdpDeviceClient("127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port);
            Assert.True(c.SendAndReceive("PING", out _, out var text));
            Assert.Equal("ACK PING", text);
        }
    }

    [Theory]
    [InlineData("127.0.0.1", "SocketException")]
    [InlineData("127.0.1", "TIMEOUT")]
    public void UdpSilentPeerOrBadAddressFails(string address, string response)
    {
        using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            var c = new UdpDeviceClient(address, ((IPEndPoint)peer.Client.LocalEndPoint).Port) { ReadTimeout = 200 };
            Assert.False(c.SendAndReceive("PING", out _, out var text));
            Assert.StartsWith(response, text);
        }
    }

    [Fact]
    public void LocateParsesDeviceReplies()
    {
        using (var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            string query = null;
            Run(() =>
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                query = Encoding.ASCII.GetString(device.Receive(ref ep));
                // A reply that is not JSON comes before the valid one. Single shows that it is
                // dropped, and Address is the sender's loopback address, not the Address field in
                // the JSON.
                foreach (var s in new[] { "not json", "{\"Identifier\":\"EthMotorBoard\",\"RestPort\":8080,\"Address\":\"10.0.0.9\"}" })
                    device.Send(Encoding.ASCII.GetBytes(s), s.Length, ep);
            });
            var found = new UdpLocator("127.0.0.1", ((IPEndPoint)device.Client.LocalEndPoint).Port).Locate("WHO_IS_THERE");
            Assert.Equal("WHO_IS_THERE", query);
            var info = Assert.Single(found);
            Assert.Equal("EthMotorBoard", info.Identifier);
            Assert.Equal(8080, info.RestPort);
            Assert.Null(info.SerialNumber);
            Assert.Equal("127.0.0.1", info.Address);
            Assert.NotNull(info.EthernetInterfaceIpAddress);
        }
    }
}

public class ConvertersTests
{
    [Theory]
    [InlineData("313233343536373839", 9, 0xF7)]
    [InlineData("BEEF", 2, 0x92)]
    [InlineData("BEEF00", 2, 0x92)]
    [InlineData("BEEF", 0, 0xFF)]
    public void Crc8(string hex, int len, int crc)
    {
        // BEEF00 with length 2 gives the same CRC as BEEF, so only the first len bytes count;
        // length 0 gives 0xFF.
        var data = new byte[hex.Length / 2];
        for (int i = 0; i < data.Length; i++) data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        Assert.Equal((byte)crc, Converters.GetCrc8(data, len));
    }

    [Fact]
    public void LittleEndian()
    {
        // Bytes are read low byte first: {0x34, 0x12} gives 0x1234, {0xFE, 0xFF, 0xFF, 0xFF} is -2
        // in two's complement, and {0, 0, 0xC0, 0x3F} is the IEEE 754 single 0x3FC00000, which is
        // 1.5.
        Assert.Equal(0x1234, Converters.BytesArrayToInt(new byte[] { 0x34, 0x12 }));
        Assert.Equal(-2, Converters.BytesArrayToInt(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }));
        Assert.Equal(1.5f, Converters.BytesArrayToFloat(new byte[] { 0, 0, 0xC0, 0x3F }));
    }
}
