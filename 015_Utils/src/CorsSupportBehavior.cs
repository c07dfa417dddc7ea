/*
 * Adds CORS handling to WCF web endpoints. When attached to an endpoint, CorsSupportBehavior
 * registers a CorsMessageInspector and wraps the invoker used for messages matching no operation.
 * PreflightDetected is an OperationContext extension that carries a requested-headers string.
 * CorsSupportBehaviorElement lets configuration create the behavior.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Utils
{
    public class PreflightDetected : IExtension<OperationContext>
    {
        private string _requestedHeaders;

        public PreflightDetected(string requestedHeaders)
        {
            RequestedHeaders = requestedHeaders;
        }

        public string RequestedHeaders
        {
            // Null is mapped to an empty string, so readers never get null.
            get { return _requestedHeaders ?? string.Empty; }
            set { _requestedHeaders = value; }
        }

        /// <summary>
        /// Attach and Detach keep no reference to the owning context.
        /// </summary>
        public void Attach(OperationContext owner)
        {
        }

        public void Detach(OperationContext owner)
        {
        }
    }

    public class CorsSupportBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CorsMessageInspector());
            // The current invoker is read before being replaced so the wrapper can receive it;
            // swapping the order would lose it.
            var existingInvoker = endpointDispatcher.DispatchRuntime.UnhandledDispatchOperation.Invoker;
            endpointDispatcher.DispatchRuntime.UnhandledDispatchOperation.Invoker =
                new CustomOperationInvoker(existingInvoker);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
            // Rejects any endpoint not using WebHttpBinding, so the host throws while opening
            // instead of running without CORS handling.
            if (!(endpoint.Binding is WebHttpBinding))
                throw new InvalidOperationException("The CorsSupport behavior can only be used in WebHttpBinding endpoints");
        }
    }

    public class CorsSupportBehaviorElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(CorsSupportBehavior); }
        }

        /// <summary>
        /// Returns a new behavior each time configuration asks for one.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new CorsSupportBehavior();
        }
    }
}
