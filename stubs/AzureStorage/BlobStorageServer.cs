// Stand-in for Azure Blob Storage (a cloud server): answers the Blob service calls that the logs
// readers make (Get Blob with its x-ms-meta-* headers, List Blobs) on 127.0.0.1, keeping each
// container's blobs as files in a local folder. Read tokens in the query are accepted as they come.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace AzureStorage
{
    public class BlobStorageServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public string Folder { get; }
        public string Url { get; }

        public BlobStorageServer(string folder)
        {
            Folder = folder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        string BlobFile(string container, string name) => Path.Combine(Folder, "blobs", container, name);
        string MetadataFile(string container, string name) => Path.Combine(Folder, "metadata", container, name);

        public void PutBlob(string container, string name, byte[] data, IDictionary<string, string> metadata)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BlobFile(container, name)));
            Directory.CreateDirectory(Path.GetDirectoryName(MetadataFile(container, name)));
            File.WriteAllBytes(BlobFile(container, name), data);
            File.WriteAllLines(MetadataFile(container, name), metadata.Select(m => m.Key + "\t" + m.Value));
        }

        void Serve()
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

                var response = context.Response;
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                var container = path.Split('/')[0];
                byte[] body = null;
                // Any request with comp=list lists the container named first in the path, whatever
                // restype says, whereas Azure lists a container's blobs only for
                // restype=container&comp=list and lists containers for comp=list at the account
                // root.
                if (context.Request.QueryString["comp"] == "list")
                {
                    var dir = Path.Combine(Folder, "blobs", container);
                    var prefix = context.Request.QueryString["prefix"] ?? "";
                    var names = Directory.Exists(dir)
                        ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).Where(n => n.StartsWith(prefix)).OrderBy(n => n, StringComparer.Ordinal)
                        : Enumerable.Empty<string>();
                    // All matching names come back in one page with an empty NextMarker and no
                    // Properties element per blob, whereas Azure returns at most 5000 results per
                    // page and describes each blob's properties.
                    var xml = new XElement("EnumerationResults", new XAttribute("ContainerName", container),
                        new XElement("Blobs", names.Select(n => new XElement("Blob", new XElement("Name", n)))), new XElement("NextMarker"));
                    body = System.Text.Encoding.UTF8.GetBytes(xml.ToString());
                }
                else if (path.Contains('/') && File.Exists(BlobFile(container, path.Substring(container.Length + 1))))
                {
                    var name = path.Substring(container.Length + 1);
                    foreach (var line in File.ReadAllLines(MetadataFile(container, name)))
                    {
                        var pair = line.Split('\t');
                        response.Headers.Add("x-ms-meta-" + pair[0], pair[1]);
                    }
                    body = File.ReadAllBytes(BlobFile(container, name));
                }

                if (body == null)
                {
                    // A missing blob or container gives a bare 404 here, without the XML error
                    // body and x-ms-error-code header that Azure sends.
                    response.StatusCode = 404;
                }
                else
                {
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
