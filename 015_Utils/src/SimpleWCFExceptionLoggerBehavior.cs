/*
 * WCF behavior, usable as a service behavior, an endpoint behavior or an attribute, that installs
 * an error handler logging each exception for which WCF builds a fault. Every dispatch hook
 * funnels into the private static ApplyDispatchBehavior. That method adds a new handler to a
 * channel dispatcher only when none of this type is there yet, so applying the behavior at both
 * service and endpoint level still logs each error once. The handler changes neither the fault nor
 * WCF's own error handling.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Utils
{
    /// <summary>
    /// wcf excpetion logger
    /// </summary>
    public class SimpleWCFExceptionLoggerBehavior : Attribute, IErrorHandler, IEndpointBehavior, IServiceBehavior
    {
        /// <summary>
        /// False leaves the error unhandled, so WCF goes on with its default error handling.
        /// </summary>
        public bool HandleError(Exception error)
        {
            return false;
        }
        /// <summary>
        /// The fault is left as WCF built it, so clients get the usual fault reply; logging here
        /// happens before that reply is sent.
        /// </summary>
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            exceptionLogger.logException(error);
        }

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint,
            BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Matches the contract behavior signature, but none of the implemented interfaces declares
        /// it, so it runs only when called directly.
        /// </summary>
        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint,
            DispatchRuntime dispatchRuntime)
        {
            ApplyDispatchBehavior(dispatchRuntime.ChannelDispatcher);
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            ApplyDispatchBehavior(endpointDispatcher.ChannelDispatcher);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Service level covers every channel dispatcher of the host.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {

                ApplyDispatchBehavior(dispatcher);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        /// <summary>
        /// The check is by type, so a handler added by any instance, at service or endpoint level,
        /// blocks another.
        /// </summary>
        private static void ApplyDispatchBehavior(ChannelDispatcher dispatcher)
        {
            foreach (var handler in dispatcher.ErrorHandlers)
            {
                //to avoid application to create duplicated ApplyDispatchBehavior here
                if (handler is SimpleWCFExceptionLoggerBehavior)
                    return;
            }
            dispatcher.ErrorHandlers.Add(new SimpleWCFExceptionLoggerBehavior());
        }
    }
}
