/*
 * A service behavior that installs itself as a message inspector on every endpoint of every
 * channel dispatcher. It then checks each incoming request by passing the caller's remote address
 * and HTTP method to the supplied filter. When the filter returns false, the request is rejected
 * with HTTP 403 and ForbiddenMessage as the body, before the operation runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Utils
{
    public class IPAddressFilterBehaviorAttribute : IServiceBehavior, IDispatchMessageInspector
    {
        public string ForbiddenMessage { get; set; } = "IP address is not in white list. Access Denied.";
        /// <summary>
        /// Takes the remote address and the HTTP method, in that order; true lets the request
        /// through.
        /// </summary>
        private Func<string, string, bool> FilterFunction;

        public IPAddressFilterBehaviorAttribute(Func<string, string, bool> filterFunction)
        {
            FilterFunction = filterFunction;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var dispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (var endpoint in ((ChannelDispatcher)dispatcher).Endpoints)
                {
                    // The same instance is added to all endpoints, so one filter function serves
                    // requests from every endpoint, possibly concurrently.
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        object IDispatchMessageInspector.AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var endpoint = request.Properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            // The direct cast assumes requests arrive over HTTP and carry this property.
            var httpRequest = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];

            bool bIsValidPermit = FilterFunction.Invoke(endpoint.Address, httpRequest.Method);

            if (!bIsValidPermit) throw new WebFaultException<string>(ForbiddenMessage, HttpStatusCode.Forbidden);

            // No correlation state is needed, since BeforeSendReply does nothing.
            return null;
        }

        void IDispatchMessageInspector.BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }
}
