/*
 * Lists and downloads blobs under the container URL from the supplied provider. Url builds every
 * request address, ListBlobs follows continuation markers until the listing ends, and DownloadBlob
 * returns the bytes plus x-ms-meta- headers as metadata. Network failures become an empty list or
 * null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Caching
{
    /// <summary>
    /// Reads blobs of one system's container through the Blob service REST interface.
    /// </summary>
    public class AzureDataStorageHelper
    {
        public const string MetadataHeaderPrefix = "x-ms-meta-";

        Func<SystemBasicInfo> UrlsProvider { get; }
        SystemBasicInfo urls;
        /// <summary>
        /// The provider is called on first access and cached; a null result is not cached, so it is
        /// called again.
        /// </summary>
        SystemBasicInfo Urls => urls ?? (urls = UrlsProvider());

        public AzureDataStorageHelper(Func<SystemBasicInfo> urlsProvider)
        {
            UrlsProvider = urlsProvider;
        }

        string Url(string blobName, string query)
        {
            var builder = new UriBuilder(Urls.LogsContainerUrl);
            if (blobName != null)
            {
                // Trimming first leaves exactly one slash, e.g. path /logs/ with blob a.txt gives
                // /logs/a.txt.
                builder.Path = builder.Path.TrimEnd('/') + "/" + blobName;
            }
            // Keeps any query already on the container URL and appends the new one with &,
            // dropping empty parts.
            builder.Query = string.Join("&", new[] { builder.Query.TrimStart('?'), query }.Where(q => !string.IsNullOrEmpty(q)));
            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Names of the blobs starting with the prefix; none when the storage cannot be reached.
        /// </summary>
        public List<string> ListBlobs(string prefix)
        {
            var result = new List<string>();
            var marker = "";
            try
            {
                using (var client = new WebClient())
                {
                    do
                    {
                        var xml = XDocument.Parse(client.DownloadString(Url(null, "restype=container&comp=list&prefix=" + Uri.EscapeDataString(prefix) + "&marker=" + Uri.EscapeDataString(marker))));
                        result.AddRange(xml.Descendants("Blob").Select(b => (string)b.Element("Name")));
                        // A missing or empty NextMarker ends the loop; otherwise it requests the
                        // next page.
                        marker = (string)xml.Root.Element("NextMarker") ?? "";
                    } while (marker != "");
                }
            }
            catch (WebException)
            {
                // A failure on any page discards names already gathered.
                return new List<string>();
            }
            return result;
        }

        /// <summary>
        /// The blob's content and metadata, or null when it is missing or the storage cannot be reached.
        /// </summary>
        public byte[] DownloadBlob(string blobName, out Dictionary<string, string> metadata)
        {
            metadata = new Dictionary<string, string>();
            try
            {
                using (var client = new WebClient())
                {
                    var data = client.DownloadData(Url(blobName, null));
                    foreach (var key in client.ResponseHeaders.AllKeys.Where(k => k.StartsWith(MetadataHeaderPrefix, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Header x-ms-meta-Source becomes key source.
                        metadata[key.Substring(MetadataHeaderPrefix.Length).ToLowerInvariant()] = client.ResponseHeaders[key];
                    }
                    return data;
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
