using System.ServiceModel;
using Castle.DynamicProxy;

namespace Utils
{
    /// <summary>
    /// Creates a new <see cref="OperationContextScope"/> for an interface method invocation.
    /// Use it on interface to make request independent of the other requests.
    /// </summary>
    public class NewOpearationContextScope : IInterceptor
    {
        /// <summary>
        /// Must be set before the first intercepted call. Create sets it after resolving the proxy.
        /// </summary>
        public IContextChannel Channel { get; set; }

        public NewOpearationContextScope(){}

        /// <summary>
        /// Create <see cref="NewOpearationContextScope"/>.
        /// </summary>
        /// <param name="channel">The channel of intercepted interface (should be ICommunicationObject, IChannel and the type that the interface defines).</param>
        public NewOpearationContextScope(IContextChannel channel)
        {
            Channel = channel;
        }

        public void Intercept(IInvocation invocation)
        {
            // Each call runs in its own scope on Channel, so headers or properties set for one
            // call do not carry into others. The scope is disposed even if the call throws.
            using (new OperationContextScope(Channel))
            {
                invocation.Proceed();
            }
        }
    }
}
