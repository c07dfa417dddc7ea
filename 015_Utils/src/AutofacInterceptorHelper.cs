/*
 * Builds a client for the web service interface T in which every call goes through a Castle
 * interceptor that opens a fresh OperationContextScope on the underlying channel. Create registers
 * a singleton WebChannelFactory, configured with the WebHttpBinding and WebHttpBehavior built
 * below, and the channel that factory creates, exposed as T behind a transparent proxy. Resolving
 * T runs the registration lambda, which also stores the raw channel. Only after that can the
 * interceptor's Channel be set, so the order resolve-then-assign is required.
 */
using Autofac;
using Autofac.Extras.DynamicProxy;
using Autofac.Integration.Wcf;
using Castle.DynamicProxy;
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Xml;

namespace Utils
{
    public static class AutofacInterceptorHelper
    {
        /// <summary>
        /// Create new CommunicationProxyWCF of specified interface and send requests to specified path.        
        /// </summary>
        /// <typeparam name="T">Interface type.</typeparam>
        /// <param name="address">The endpoint address.</param>
        /// <returns>Created CommunicationProxyWCF.</returns>
        public static T Create<T>(TimeSpan sendTimeout, Uri address) where T : class
        {
            // Captured by the lambda below; it stays null until Resolve<T> invokes that lambda.
            T _realChannel;
            _realChannel = null;
            var builder = new ContainerBuilder();

            // Singleton, so the interceptor wrapping the proxy is the same instance whose Channel
            // is assigned after resolving.
            builder.RegisterType<NewOpearationContextScope>().SingleInstance();

            builder.Register((c) => new WebChannelFactory<T>(CreateBinding(sendTimeout), address)
            {
                Endpoint =
                {
                    Behaviors = { CreateJsonBehavior() }
                }
            })
            .SingleInstance();

            builder.Register(c =>
            {
                // The side effect here is what gives the interceptor its channel.
                _realChannel = c.Resolve<WebChannelFactory<T>>().CreateChannel();
                return _realChannel;
            })
            .InterceptTransparentProxy<T>()
            .InterceptedBy<NewOpearationContextScope>()
            .UseWcfSafeRelease()
            .As<T>();

            // Each Create call builds its own container, so factory, channel and interceptor are
            // never shared between proxies.
            var res = builder.Build().BeginLifetimeScope();
            var result = res.Resolve<T>();
            // Must follow Resolve<T>, or the channel is still null; the cast throws
            // InvalidCastException if the channel is not an IContextChannel.
            res.Resolve<NewOpearationContextScope>().Channel = (IContextChannel)_realChannel;

            return result;
        }

        // "WCF Bindings and configuration settings"
        // https://docs.microsoft.com/en-us/previous-versions/visualstudio/visual-studio-2013/ms734821(v=vs.120)?redirectedfrom=MSDN

        private static IEndpointBehavior CreateJsonBehavior()
        {
            return new WebHttpBehavior()
            {
                DefaultOutgoingRequestFormat = RestClientUtils.OutgoingRequestFormat, // глобальные настройки (задаем на вебхттпбихевиор или на привязку)
                DefaultOutgoingResponseFormat = WebMessageFormat.Json,
            };
        }

        private static WebHttpBinding CreateBinding(TimeSpan sendTimeout)
        {
            // The 80 * 1024 * 1024 cap is 83,886,080 bytes. StreamedResponse streams replies while
            // requests stay buffered. The reader quotas allow arrays up to 1,048,576 elements and
            // strings up to 31,457,280 characters.
            return new WebHttpBinding
            {
                MaxReceivedMessageSize = 80 * 1024 * 1024, // 80 Мб
                SendTimeout = sendTimeout,
                BypassProxyOnLocal = true,
                // CLS-CWB-713
                TransferMode = TransferMode.StreamedResponse,

                // CLS-CWB-767
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxArrayLength = 1024 * 1024,
                    MaxStringContentLength = 30 * 1024 * 1024
                }
            };
        }
    }
}
