using Autofac.Extras.DynamicProxy;
using Autofac.Integration.Wcf;
using Newtonsoft.Json;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Xml;

namespace Utils
{
    public static class RestClientUtils
    {
        /// <summary>
        /// Request bodies go as JSON. Mono's WCF client writes every request body (and the empty
        /// one of an operation without a body) through the XML serializer, which its JSON writer
        /// refuses, so under Mono they go as XML, which the server's WebHttpBehavior reads as well.
        /// A Stream body still fails there: Mono serializes the stream object instead of sending
        /// its bytes.
        /// </summary>
        internal static WebMessageFormat OutgoingRequestFormat =>
            Type.GetType("Mono.Runtime") == null ? WebMessageFormat.Json : WebMessageFormat.Xml;

        /// <summary>
        /// The whole body is read into memory before parsing, and the reader disposes the stream
        /// the getter returns. Failures propagate to the caller.
        /// </summary>
        public static T DownloadJsonAsStreamAndDeserialize<T>(System.Func<Stream> getter)
        {
            string result;
            using (System.IO.StreamReader sr = new System.IO.StreamReader(getter()))
            {
                result = sr.ReadToEnd();
            }

            var wf = JsonConvert.DeserializeObject<T>(result); // parse it
            return wf;
        }

        public static T CreateHttpJsonBindingWithNewScopePerCall<T>(TimeSpan sendTimeout, Uri address) where T : class
        {
            return AutofacInterceptorHelper.Create<T>(sendTimeout, address);
        }

        public static T CreateHttpJsonBinding<T>(TimeSpan sendTimeout, Uri address) where T : class
        {

            // Limits: 83886080 bytes (80 MiB) per response, 31457280 (30 MiB) per string, 1048576
            // (1 MiB) per array. Larger payloads fail to read.
            var binding = new WebHttpBinding { MaxReceivedMessageSize = 83886080, SendTimeout = sendTimeout, BypassProxyOnLocal = true, TransferMode = TransferMode.StreamedResponse, ReaderQuotas = new XmlDictionaryReaderQuotas { MaxArrayLength=1048576, MaxStringContentLength=31457280 } };
            var channelFactory = new WebChannelFactory<T>(binding, address);
            var webHttpBehavior = new WebHttpBehavior { DefaultOutgoingRequestFormat = OutgoingRequestFormat, DefaultOutgoingResponseFormat = WebMessageFormat.Json };
            channelFactory.Endpoint.Behaviors.Add(webHttpBehavior);

            return channelFactory.CreateChannel();
        }
        /// <summary>
        /// Same as DownloadJsonAsStreamAndDeserialize, but any failure is logged and yields
        /// default(T).
        /// </summary>
        public static T TryDownloadJsonAsStreamAndDeserialize<T>(System.Func<Stream> getter)
        {
            try
            {
                string result;
                using (System.IO.StreamReader sr = new System.IO.StreamReader(getter()))
                {
                    result = sr.ReadToEnd();
                }

                var wf = JsonConvert.DeserializeObject<T>(result); // parse it
                return wf;
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                return default(T);
            }
        }
    }
}
