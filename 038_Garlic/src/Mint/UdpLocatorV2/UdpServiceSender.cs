using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UdpLocatorV2
{
    /// <summary>
    /// Listens on UdpServiceFinder.Port and answers each request for its kind of peer with the
    /// description that the provider gives for the caller.
    /// </summary>
    public class UdpServiceSender : IDisposable
    {
        public static IPAddress ListenAddress { get; set; } = IPAddress.Any;

        private readonly Func<IPEndPoint, PeerDescription> descriptionProvider;
        private readonly UdpClient udp;
        private volatile bool disposed;

        private readonly string senderGuid = Guid.NewGuid().ToString();

        public UdpServiceSender(Func<IPEndPoint, PeerDescription> descriptionProvider)
        {
            this.descriptionProvider = descriptionProvider;
            udp = new UdpClient(AddressFamily.InterNetwork);
            // Several programs on one computer advertise themselves on the same port.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(ListenAddress, UdpServiceFinder.Port));
            new Thread(AnswerRequests) { IsBackground = true, Name = "UdpServiceSender" }.Start();
        }

        private void AnswerRequests()
        {
            while (!disposed)
            {
                try
                {
                    var caller = new IPEndPoint(IPAddress.Any, 0);
                    var reply = ReplyTo(udp.Receive(ref caller), caller);
                    if (reply != null)
                    {
                        udp.Send(reply, reply.Length, caller);
                    }
                }
                catch (SocketException)
                {
                    // A caller that is gone resets the next receive; Dispose ends the loop.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Null when the request is not JSON or asks for another kind of peer.
        /// </summary>
        private byte[] ReplyTo(byte[] request, IPEndPoint caller)
        {
            string lookingFor;
            try
            {
                lookingFor = (string)JObject.Parse(Encoding.UTF8.GetString(request))[UdpServiceFinder.LookingForKey];
            }
            catch (JsonException)
            {
                return null;
            }

            var description = descriptionProvider(caller);
            if (description.Identifier != lookingFor)
            {
                return null;
            }
            description.SenderGUID = senderGuid;
            description.PcName = Environment.MachineName;
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(description));
        }

        public void Dispose()
        {
            disposed = true;
            udp.Close();
        }
    }
}
