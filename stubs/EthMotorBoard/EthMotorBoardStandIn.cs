// Stand-in for the Ethernet motor board (hardware): answers the discovery request
// {"LookingFor":"EthMotorBoard"} with its description, and the text command
// "SET_BOARD_NAME <name>" with an error code ("0" OK, "6" unknown command, "7" name missing,
// "10" name too long), on 127.0.0.1 and on ports chosen at start. The name is kept in memory.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EthMotorBoard
{
    public class EthMotorBoardStandIn : IDisposable
    {
        public const int MaxNameLength = 20;

        readonly UdpClient discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly UdpClient commands = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly string senderGuid = Guid.NewGuid().ToString();

        public string BoardName { get; private set; }
        public string HardwareAddress { get; }
        public string FirmwareVersion { get; }
        public int DiscoveryPort { get; }
        public int CommandPort { get; }

        public EthMotorBoardStandIn(string boardName, string hardwareAddress, string firmwareVersion)
        {
            BoardName = boardName;
            HardwareAddress = hardwareAddress;
            FirmwareVersion = firmwareVersion;
            DiscoveryPort = ((IPEndPoint)discovery.Client.LocalEndPoint).Port;
            CommandPort = ((IPEndPoint)commands.Client.LocalEndPoint).Port;
            new Thread(() => Serve(discovery, Describe)) { IsBackground = true }.Start();
            new Thread(() => Serve(commands, Execute)) { IsBackground = true }.Start();
        }

        string Describe(string request)
        {
            string lookingFor;
            try
            {
                lookingFor = (string)JObject.Parse(request)["LookingFor"];
            }
            catch (JsonException)
            {
                return null;
            }
            if (lookingFor != "EthMotorBoard")
            {
                return null;
            }
            return new JObject
            {
                ["Identifier"] = "EthMotorBoard",
                ["SenderGUID"] = senderGuid,
                ["HardwareAddress"] = HardwareAddress,
                ["BoardName"] = BoardName,
                ["IsInBootloaderMode"] = false,
                ["FirmwareVersion"] = FirmwareVersion,
                ["BootloaderVersion"] = "1.0",
            }.ToString(Formatting.None);
        }

        string Execute(string command)
        {
            var parts = command.Trim().Split(new[] { ' ' }, 2);
            if (parts[0] != "SET_BOARD_NAME")
            {
                return "6";
            }
            if (parts.Length < 2 || parts[1].Trim().Length == 0)
            {
                return "7";
            }
            if (parts[1].Trim().Length > MaxNameLength)
            {
                return "10";
            }
            BoardName = parts[1].Trim();
            return "0";
        }

        void Serve(UdpClient udp, Func<string, string> answer)
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var reply = answer(Encoding.UTF8.GetString(udp.Receive(ref from)));
                    if (reply != null)
                    {
                        var data = Encoding.UTF8.GetBytes(reply);
                        udp.Send(data, data.Length, from);
                    }
                }
            }
            catch (Exception)
            {
                // Dispose closes the sockets, which ends the loop.
                return;
            }
        }

        public void Dispose()
        {
            discovery.Close();
            commands.Close();
        }
    }
}
