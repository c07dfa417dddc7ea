/*
 * Finds devices on the local network by sending one ASCII UDP probe to HelloAddress:HelloPort,
 * which defaults to the broadcast address. It then collects replies until a receive times out.
 * Each reply that matches regexPattern becomes a ThermoLoggerInfo carrying the sender's IP
 * address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ThermoLogger
{
    public class ThermoLoggerLocator
    {
        public static IPAddress HelloAddress { get; set; } = IPAddress.Broadcast;
        public static int HelloPort { get; set; } = 1307;

        string helloString = "ThermoLogger?\t";  // note: cannot be the prefix of the reply (hence, the \t)
        /// <summary>
        /// Copied from HelloPort when the locator is constructed, so changing HelloPort later
        /// affects only locators created afterwards.
        /// </summary>
        int helloPort = HelloPort;
        string regexPattern = @"ThermoLogger v([0-9]+); Device name: ([A-Za-z0-9\s]+), MAC: ([0-9a-f:]+)";

        public List<ThermoLoggerInfo> LocateDevices()
        {
            UdpClient udp = new UdpClient();
            IPEndPoint ep = new IPEndPoint(HelloAddress, helloPort);
            byte[] data = Encoding.ASCII.GetBytes(helloString);
            udp.Send(data, data.Length, ep);

            // Each Receive waits at most 550 ms, so the search ends at the first 550 ms gap with
            // no datagram.
            udp.Client.ReceiveTimeout = 550;
            IPEndPoint from = new IPEndPoint(IPAddress.Any, helloPort);

            HashSet<ThermoLoggerInfo> results = new HashSet<ThermoLoggerInfo>();
            bool foundSomething = true;
            do {
                foundSomething = true;
                try
                {
                    // Receive overwrites `from` with the sender's endpoint, and its Address
                    // becomes the device IP.
                    byte[] receiveBytes = udp.Receive(ref from);
                    string receive = Encoding.ASCII.GetString(receiveBytes);



                    Regex ex = new Regex(regexPattern);
                    Match result = ex.Match(receive);

                    // A non-matching datagram, such as the probe itself if it is received, is
                    // skipped and the loop keeps listening.
                    if (result.Success)
                    {
                        var info = new ThermoLoggerInfo();

                        info.FirmwareVersion = int.Parse(result.Groups[1].Value);
                        info.DeviceName = result.Groups[2].Value;
                        info.MAC = result.Groups[3].Value;
                        info.Ip = from.Address;

                        results.Add(info);
                    }
                }
                catch
                {
                    // Any exception thrown in the body ends the search, not only a timeout.
                    foundSomething = false;
                    // no reply within the timeout occurred
                    // results must be final
                }
            } while (foundSomething);

            udp.Close();

            return results.ToList();
        }

        public class ThermoLoggerInfo
        {
            public string DeviceName { get; set; }
            public IPAddress Ip { get; set; }
            public string MAC { get; set; }
            public int FirmwareVersion { get; set; }
        }
    }
}
