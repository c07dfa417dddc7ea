/*
 * Sends an ASCII command to a device over TCP and returns its reply, as raw bytes or as text,
 * together with the elapsed milliseconds. Both send methods take one Mutex before touching the
 * shared client, stream and buffer fields, so calls from several threads run one at a time.
 * Depending on CreateNewClientForEachCall, a call either opens a fresh connection or reuses the
 * one held in the client field, reconnecting when that field is null or disconnected. Socket, I/O
 * and timeout failures are caught and reported through a false return rather than thrown.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvmeVia.Software.Networking
{
    public class TcpDeviceClient : IDisposable
    {
        private TcpClient client;
        private NetworkStream stream;
        private byte[] myReadBuffer;
        private byte[] myWriteBuffer;
        private string myReadResponse;
        private bool received;
        private DateTime start;
        private bool? IsConnected { get; set; }

        public int ConnectTimeout { get; set; } = 500;

        public int ReadTimeout { get; set; } = 5000;

        public int WriteTimeout { get; set; } = 5000;

        public int Port { get; set; } = 80;

        public string IpAddress { get; set; } = "192.168.8.28";

        /// <summary>
        /// Guards the shared client, stream, buffer and flag fields; WaitOne and ReleaseMutex must
        /// run on the same thread, because a Mutex is owned by the thread that acquired it.
        /// </summary>
        private Mutex mut = new Mutex();

        public bool CreateNewClientForEachCall { get; set; } = true;

        public TcpDeviceClient(string ipAddress, int port, bool createNewClientForEachCall = true)
        {
            // These ServicePointManager flags are process-wide, so constructing any instance
            // changes them for every later ServicePoint-based HTTP connection in the process.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;

            this.CreateNewClientForEachCall = createNewClientForEachCall;
            this.IpAddress = ipAddress;
            this.Port = port;
        }

        public bool SendAndReceiveBytes(string message, out double time, out byte[] response, int bufferSize = 256)
        {
            mut.WaitOne();
            time = -1;
            // Only this method appends CRLF; SendAndReceive sends the message exactly as given.
            message = message + "\r\n";
            myWriteBuffer = Encoding.ASCII.GetBytes(message);
            response = new byte[bufferSize];


            start = DateTime.Now;
            try
            {
                received = false;
                if (this.CreateNewClientForEachCall || this.client == null)
                {
                    this.stream?.Close();
                    this.client?.Close();
                    // This constructor connects synchronously, without the ConnectTimeout limit;
                    // the old stream and client are closed first so the previous socket is
                    // released.
                    this.client = new TcpClient(IpAddress, Port);
                }

                // With an existing client this is reached only when CreateNewClientForEachCall is
                // false, and a dropped connection is reopened here.
                if (!this.client.Connected)
                {
                    this.client.Connect(IpAddress, Port);
                    this.client.NoDelay = true;
                }

                stream = this.client.GetStream();
                this.stream.ReadTimeout = this.ReadTimeout;
                this.stream.WriteTimeout = this.WriteTimeout;
                stream.Write(myWriteBuffer, 0, myWriteBuffer.Length);
                // A single Read fills only as many bytes as have arrived, and the count is not
                // returned, so the caller sees the reply followed by zeros up to bufferSize.
                stream.Read(response, 0, response.Length);

                received = true;
            }
            catch (SocketException)
            {
                received = false;
            }
            catch (IOException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is SocketException)
                    {
                        received = false;
                    }
                }
            }
            catch (TimeoutException)
            {
                received = false;
            }
            catch (Exception)
            {
                received = false;
            }

            // The elapsed time is taken on every path, failures included, so callers can see how
            // long a timeout took.
            time = (DateTime.Now - start).TotalMilliseconds;
            mut.ReleaseMutex();
            return received;
        }


        public bool SendAndReceive(string message, out double time, out string response)
        {
            mut.WaitOne();
            time = -1;
            response = "TIMEOUT";
            myWriteBuffer = Encoding.ASCII.GetBytes(message);
            myReadBuffer = new byte[256];

            start = DateTime.Now;
            try
            {
                myReadResponse = "";
                received = false;
                if (this.CreateNewClientForEachCall || this.client == null)
                {
                    this.client = new TcpClient();
                    // BeginConnect plus a wait on its handle bounds the connect at ConnectTimeout
                    // ms; when the wait expires, the thrown Exception lands in the general catch,
                    // giving response "Exception: Failed to connect." and a false return.
                    var result = this.client.BeginConnect(IpAddress, Port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(this.ConnectTimeout));
                    if (!success)
                    {
                        throw new Exception("Failed to connect.");
                    }

                    client.EndConnect(result);
                }

                if (!this.client.Connected)
                {
                    this.client.Connect(IpAddress, Port);
                    this.client.NoDelay = true;
                }
                this.client.ReceiveTimeout = this.ReadTimeout;
                this.client.SendTimeout = this.WriteTimeout;
                stream = this.client.GetStream();
                this.stream.ReadTimeout = this.ReadTimeout;
                this.stream.WriteTimeout = this.WriteTimeout;
                stream.Write(myWriteBuffer, 0, myWriteBuffer.Length);
                // Only the bytes returned by one Read, at most 256, are decoded, so a reply spread
                // over several reads comes back only in its first part.
                myReadResponse = Encoding.ASCII.GetString(myReadBuffer, 0, stream.Read(myReadBuffer, 0, myReadBuffer.Length));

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
                stream.Close();
                client.Close();

                // A read or write timeout surfaces as an IOException wrapping a SocketException;
                // any other IOException leaves response as "TIMEOUT".
                if (e.InnerException != null)
                {
                    if (e.InnerException is SocketException)
                    {
                        response = "TCP InnerSocketException: " + e.Message;
                        received = false;
                    }
                }
            }
            catch (TimeoutException e)
            {
                response = "TimeoutException: " + e.Message;
                received = false;
            }
            catch (Exception e)
            {
                response = "Exception: " + e.Message;
                received = false;
            }
            finally
            {
                // A new-client instance closes the connection after every call. A reused client is
                // kept only after a successful call; after a failure it is dropped, so the next
                // call connects again.
                if (this.CreateNewClientForEachCall || !received)
                {
                    stream?.Close();
                    client?.Close();
                    stream = null;
                    client = null;
                }
            }

            time = (DateTime.Now - start).TotalMilliseconds;
            mut.ReleaseMutex();
            return received;
        }

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls no-ops, and exceptions from closing are
            // swallowed so disposal does not throw.
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        client?.Close();
                        client?.Dispose();
                    }
                    catch { }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
