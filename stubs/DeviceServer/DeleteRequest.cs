// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the body of a DELETE request. Mono's WCF hands a DELETE operation no body (its
// parameter is null); there the body is read from the HTTP listener's request underneath.
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using Newtonsoft.Json;

namespace DeviceServer
{
    public static class DeleteRequest
    {
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// The parameter WCF gave, or else the body's JSON string (its plain text when it is not
        /// one); null when neither is there.
        /// </summary>
        public static string Parameter(string parameter)
        {
            if (parameter != null)
                return parameter;
            var requestContext = OperationContext.Current?.RequestContext;
            var contextInfo = requestContext?.GetType().GetField("context", Fields)?.GetValue(requestContext);
            var listenerContext = contextInfo?.GetType().GetField("ctx", Fields)?.GetValue(contextInfo) as HttpListenerContext;
            if (listenerContext == null || !listenerContext.Request.HasEntityBody)
                return null;
            var body = new StreamReader(listenerContext.Request.InputStream).ReadToEnd().Trim();
            return body.StartsWith("\"") ? JsonConvert.DeserializeObject<string>(body) : body;
        }
    }
}
