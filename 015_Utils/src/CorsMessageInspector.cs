/*
 * Adds CORS headers to WCF HTTP replies and flags preflight requests so that later steps of the
 * same call can see them.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Utils
{
    /// <summary>
    /// Marks OPTIONS requests as CORS preflights for CustomOperationInvoker, and adds the CORS
    /// headers to every reply of the endpoint; preflight replies also list the allowed methods and
    /// the headers the browser asked for.
    /// </summary>
    public class CorsMessageInspector : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var httpRequest = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
            if (httpRequest.Method != "OPTIONS")
                return null;

            // The header may be absent, in which case RequestedHeaders is null and later becomes
            // the value of the Allow-Headers reply header.
            var preflight = new PreflightDetected(httpRequest.Headers["Access-Control-Request-Headers"]);
            // The marker is stored in the operation context for the invoker, and it is also
            // returned so that WCF passes it back to BeforeSendReply as correlationState.
            OperationContext.Current.Extensions.Add(preflight);
            return preflight;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            HttpResponseMessageProperty httpResponse;
            object property;
            // A reply may have no HTTP response property yet, so one is created and attached;
            // otherwise the headers would have nowhere to go.
            if (reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property))
            {
                httpResponse = (HttpResponseMessageProperty)property;
            }
            else
            {
                httpResponse = new HttpResponseMessageProperty();
                reply.Properties.Add(HttpResponseMessageProperty.Name, httpResponse);
            }

            // Any origin is allowed, on every reply, whether or not it was a preflight.
            httpResponse.Headers.Add("Access-Control-Allow-Origin", "*");

            // Ordinary requests return null from AfterReceiveRequest, so only a preflight has a
            // correlation state here.
            var preflight = correlationState as PreflightDetected;
            if (preflight != null)
            {
                httpResponse.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                // The reply echoes exactly the headers the browser asked for.
                httpResponse.Headers.Add("Access-Control-Allow-Headers", preflight.RequestedHeaders);
            }
        }
    }
}
