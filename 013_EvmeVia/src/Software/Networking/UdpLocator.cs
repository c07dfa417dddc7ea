/*
 * Discovers devices on the local network by sending a search string to a UDP multicast group from
 * each local IPv4 interface and collecting the JSON replies. Each reply is deserialized into
 * DeviceLocationInformation, then tagged with the local interface it arrived on and with the
 * sender's address. Replies that fail to parse are dropped, and a socket error on one interface
 * skips only that interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EvmeVia.Software.Networking
{
    [DataContract()]
    public class DeviceLocationInformation
    {
        [DataMember(Name = "Identifier")]
        public string Identifier;
        [DataMember(Name = "SerialNumber")]
        public string SerialNumber;
        [DataMember(Name = "RestPort")]
        public int RestPort;
        [DataMember(Name = "CallerHasAccessRights")]
        public bool CallerHasAccessRights;
        [DataMember(Name = "WebPageAddress")]
        public string WebPageAddress;
        [DataMember(Name = "PublicApiRestUrl_Version0")]
        public string PublicApiRestUrl_Version0;
        [DataMember(Name = "SenderGUID")]
        public string SenderGUID;
        [DataMember(Name = "HardwareAddress")]
        public string HardwareAddress;
        [DataMember(Name = "Address")]
        public string Address;


        /// <summary>
        /// This field is not a data member, so it is not read from JSON; Locate fills it with the
        /// local interface address.
        /// </summary>
        public string EthernetInterfaceIpAddress;
    }

    public class UdpLocator
    {
        /// <summary>
        /// Static, so the two-argument constructor changes the group and port for every UdpLocator
        /// instance.
        /// </summary>
        public static int MulticastPort { get; set; } = 7415;

        public static IPAddress MulticastIpAddress { get; set; } = new IPAddress(new byte[] { 239, 0, 0, 181 });

        public int ReceiveTimeout { get; set; } = 1000;

        public UdpLocator() { }

        public UdpLocator(string multicastIpAddress, int multicastPort)
        {
            MulticastIpAddress = System.Net.IPAddress.Parse(multicastIpAddress);
            MulticastPort = multicastPort;
        }

        private DeviceLocationInformation ParseOutput(byte[] response)
        {
            try
            {
                // The buffer is 5000 bytes and a shorter datagram leaves trailing zeros, which
                // must be trimmed before JSON parsing.
                string json = Encoding.ASCII.GetString(response, 0, response.Length).TrimEnd('\0');

                MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(json));
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(DeviceLocationInformation));
                return deserializer.ReadObject(stream) as DeviceLocationInformation;
            }
            catch (Exception)
            {
                // Any parse failure yields null, which Locate treats as a reply to skip.
                return null;
            }
        }

        public List<DeviceLocationInformation> Locate(string searchString)
        {
            byte[] buffer = new byte[(int)5000];
            EndPoint ep;
            List<DeviceLocationInformation> list = new List<DeviceLocationInformation>();
            DeviceLocationInformation information;

            List<IPAddress> adressesList = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(ix => ix.AddressFamily == AddressFamily.InterNetwork).ToList();

            foreach (var address in adressesList)
            {
                try
                {
                    var localEp = new IPEndPoint(address, MulticastPort);
                    Socket sd = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Binds to this local address on the multicast port, so each interface gets
                    // its own socket; a SocketException here skips the interface.
                    sd.Bind(localEp);
                    sd.SendTo(System.Text.Encoding.ASCII.GetBytes(searchString), new IPEndPoint(UdpLocator.MulticastIpAddress, MulticastPort));

                    ep = new IPEndPoint(address, MulticastPort);
                    // Reads replies until a wait of 1000 ms passes with no datagram or any other
                    // error occurs; each reply restarts the wait, so more answering devices make
                    // the search take longer.
                    while (true)
                    {
                        buffer = new byte[(int)5000];
                        sd.ReceiveTimeout = 1000;

                        try
                        {
                            sd.ReceiveFrom(buffer, ref ep);
                            information = this.ParseOutput(buffer);

                            if (information != null)
                            {
                                information.EthernetInterfaceIpAddress = localEp.Address.ToString();
                                // ReceiveFrom replaced ep with the sender, so Address holds the
                                // replying device's IP and overrides any Address value from the
                                // JSON. A device that answers on two interfaces is added twice.
                                information.Address = (ep as IPEndPoint).Address.ToString();
                                list.Add(information);
                            }
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }

                    sd.Close();
                }
                catch (SocketException)
                {
                    // IGNORE
                    // Possible causes:
                    // 1) Ethernet interface is disabled.
                    // 2) Device is offline.
                }
            }

            return list;
        }
    }
}
