using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace UdpLocatorV2
{
    /// <summary>
    /// Sends {"LookingFor": identifier} to UdpServiceFinder.Port of each address and collects the
    /// JSON descriptions that peers of that kind send back.
    /// </summary>
    public static class UdpServiceFinder
    {
        internal const string LookingForKey = "LookingFor";

        public static int Port { get; set; } = 7416;

        /// <summary>
        /// Waits the whole timeout (ms) for replies. The prototype gives the kind of peer and the
        /// type the replies are read into; each sender is listed once, with the address it replied
        /// from.
        /// </summary>
        public static List<T> Find<T>(T prototype, IEnumerable<IPAddress> addresses, int timeout) where T : PeerDescription
        {
            var found = new List<T>();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.EnableBroadcast = true;
                var request = Encoding.UTF8.GetBytes(new JObject { [LookingForKey] = prototype.Identifier }.ToString(Formatting.None));
                foreach (var address in addresses)
                {
                    try
                    {
                        udp.Send(request, request.Length, new IPEndPoint(address, Port));
                    }
                    catch (SocketException)
                    {
                        // A network that is down: the other addresses are still asked.
                        continue;
                    }
                }

                var clock = Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < timeout)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply;
                    try
                    {
                        udp.Client.ReceiveTimeout = Math.Max(1, timeout - (int)clock.ElapsedMilliseconds);
                        reply = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }

                    var peer = Read(prototype, reply);
                    if (peer == null || (peer.SenderGUID != null && found.Any(d => d.SenderGUID == peer.SenderGUID)))
                    {
                        continue;
                    }
                    peer.Address = from.Address;
                    found.Add(peer);
                }
            }
            return found;
        }

        /// <summary>
        /// Null when the reply is not JSON or describes another kind of peer.
        /// </summary>
        private static T Read<T>(T prototype, byte[] reply) where T : PeerDescription
        {
            try
            {
                var json = JObject.Parse(Encoding.UTF8.GetString(reply));
                if ((string)json[nameof(PeerDescription.Identifier)] != prototype.Identifier)
                {
                    return null;
                }
                return (T)json.ToObject(prototype.GetType());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The broadcast address of each IPv4 network this computer is on.
        /// </summary>
        public static List<IPAddress> LocalBroadcastAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask != null)
                .Select(u =>
                {
                    var address = u.Address.GetAddressBytes();
                    var mask = u.IPv4Mask.GetAddressBytes();
                    return new IPAddress(address.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
                })
                .Distinct()
                .ToList();
        }
    }
}
