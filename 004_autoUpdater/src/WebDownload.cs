/*
 * Extends WebClient so that every request it creates carries a timeout, 15 seconds unless another
 * value is passed, and uses TLS 1.2.
 */
using System;
using System.Net;

namespace autoUpdater
{
    /// <summary>
    /// WebClient with a configurable timeout.
    /// </summary>
    public class WebDownload : WebClient
    {
        /// <summary>
        /// Time in milliseconds
        /// </summary>
        public int Timeout { get; set; }

        public WebDownload() : this(15000) { }

        public WebDownload(int timeout)
        {
            this.Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            // This sets the process-wide protocol before each request, so it also affects every
            // other request the process makes.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var result = base.GetWebRequest(address);
            if (result != null)
            {
                result.Timeout = this.Timeout;
            }
            return result;
        }
    }
}
