// Stand-in for a ThermoLogger device (hardware): answers the UDP "ThermoLogger?" hello on 127.0.0.1
// and serves its .DAT log files over http from memory, both on ports chosen at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ThermoLoggerDevice
{
    public class ThermoLoggerStandIn : IDisposable
    {
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly HttpListener listener = new HttpListener();

        public string Reply { get; }
        public int HelloPort { get; }
        public int HttpPort { get; }

        /// <summary>
        /// Log files by URL path, for example "/d/20/1/05.DAT".
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public ThermoLoggerStandIn(string deviceName, string mac, int firmwareVersion)
        {
            Reply = "ThermoLogger v" + firmwareVersion + "; Device name: " + deviceName + ", MAC: " + mac;
            HelloPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            HttpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
            listener.Start();
            new Thread(AnswerHellos) { IsBackground = true }.Start();
            new Thread(ServeFiles) { IsBackground = true }.Start();
        }

        /// <summary>
        /// One section of a .DAT file: 64 zeros, the 0xFFFFFFFF mark, the start as Unix seconds
        /// (0: continue the previous section's time), the tab-ended device and sensor names, 16 zeros,
        /// a 0 layout byte, then per record the milliseconds since the start and 2 bytes per sensor
        /// (1/128 degree, offset by 256).
        /// </summary>
        public static byte[] Section(uint unixStart, string deviceName, string[] sensors, params (uint Milliseconds, ushort[] Raw)[] records)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(new byte[64]);
            writer.Write(uint.MaxValue);
            writer.Write(unixStart);
            writer.Write(Encoding.ASCII.GetBytes(deviceName + "\t" + string.Join("", Array.ConvertAll(sensors, s => s + "\t"))));
            writer.Write(new byte[17]);
            foreach (var record in records)
            {
                writer.Write(record.Milliseconds);
                foreach (var raw in record.Raw)
                {
                    writer.Write(raw);
                }
            }
            return stream.ToArray();
        }

        void AnswerHellos()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var hello = Encoding.ASCII.GetString(udp.Receive(ref from));
                    if (hello == "ThermoLogger?\t")
                    {
                        var reply = Encoding.ASCII.GetBytes(Reply);
                        udp.Send(reply, reply.Length, from);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        void ServeFiles()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var data))
                {
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            udp.Close();
            listener.Close();
        }
    }
}
