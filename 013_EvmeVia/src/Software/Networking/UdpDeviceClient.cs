/*
 * Sends an ASCII message to a device as a UDP datagram and waits for one datagram back, returning
 * it as text together with the elapsed milliseconds. A Mutex serializes calls because the client
 * and buffer fields are shared between them. Each call first checks that IpAddress is a dotted
 * IPv4 address, then replaces the UdpClient with a new one connected to the target.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvmeVia.Software.Networking
{
    /// <summary>
    /// Event argument types, each carrying a count of transferred bytes.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public long TransferredBytes { get; set; }

        public ProgressEventArgs() : base() { }
    }

    public class ErrorEventArgs : EventArgs
    {
        public long TransferredBytes { get; set; }

        public ErrorEventArgs() : base() { }
    }

    public class UdpDeviceClient
    {
        private UdpClient client;
        private NetworkStream stream;
        private byte[] myReadBuffer;
        private byte[] myWriteBuffer;
        private string myReadResponse;
        private bool received;
        private DateTime start;
        private bool? IsConnected { get; set; }

        public int ConnectTimeout { get; set; } = 500;

        public int ReadTimeout { get; set; } = 1000;

        public int WriteTimeout { get; set; } = 500;

        public int Port { get; set; } = 80;


        public string IpAddress { get; set; } = "192.168.8.28";

        private Mutex mut = new Mutex();

        public UdpDeviceClient(string ipAddress, int port)
        {
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;

            this.IpAddress = ipAddress;
            this.Port = port;

            // This client is closed and replaced on the first SendAndReceive call.
            client = new UdpClient(AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Only ReadTimeout limits this call; WriteTimeout and ConnectTimeout are not applied here.
        /// </summary>
        public bool SendAndReceive(string message, out double time, out string response)
        {
            mut.WaitOne();
            time = -1;
            response = "TIMEOUT";

            // An invalid address returns false before anything is sent, leaving response as
            // "TIMEOUT" and time as -1.
            if (!GetIpAddressBytes(this.IpAddress, out byte[] ips))
            {
                mut.ReleaseMutex();
                return false;
            }

            IPEndPoint remoteEP = new IPEndPoint(new IPAddress(ips), this.Port);

            myWriteBuffer = Encoding.ASCII.GetBytes(message);
            myReadBuffer = new byte[256];

            start = DateTime.Now;
            try
            {
                received = false;
                client?.Close();
                // Connecting the UDP socket to the target means the operating system delivers only
                // datagrams coming from that address and port.
                client = new UdpClient(IpAddress, Port);
                client.Connect(IpAddress, Port);
                client.Client.ReceiveTimeout = ReadTimeout;
                client.Send(myWriteBuffer, myWriteBuffer.Length);

                // Receive blocks for up to ReadTimeout ms and returns one whole datagram; a
                // timeout throws SocketException, so response becomes "SocketException: " plus its
                // message. remoteEP is overwritten with the sender.
                myReadResponse = Encoding.ASCII.GetString(client.Receive(ref remoteEP));

                received = true;
                response = myReadResponse;
            }
            catch (SocketException e)
            {
                response = "SocketException: " + e.Message;
                received = false;
            }
            catch (IOException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is SocketException)
                    {
                        response = "UDP InnerSocketException: " + e.Message;
                        received = false;
                    }
                }
            }
            catch (TimeoutException e)
            {
                response = "TimeoutException: " + e.Message;
                received = false;
            }

            time = (DateTime.Now - start).TotalMilliseconds;
            mut.ReleaseMutex();
            return received;
        }

        private bool GetIpAddressBytes(string ipAddress, out byte[] ipAddressBytes)
        {
            ipAddressBytes = new byte[4];
            string[] octetsStr = ipAddress.Split('.');
            if (octetsStr.Length != 4)
            {
                return false;
            }
            if (!byte.TryParse(octetsStr[0], out ipAddressBytes[0]))
            {
                return false;
            }
            if (!byte.TryParse(octetsStr[1], out ipAddressBytes[1]))
            {
                return false;
            }
            if (!byte.TryParse(octetsStr[2], out ipAddressBytes[2]))
            {
                return false;
            }
            if (!byte.TryParse(octetsStr[3], out ipAddressBytes[3]))
            {
                return false;
            }

            return true;
        }
    }
}
