using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Utils
{
    /// <summary>
    /// Invoker of the endpoint's unhandled operation. A CORS preflight, which CorsMessageInspector
    /// marked with PreflightDetected, gets an empty 200 reply; any other request that matches no
    /// operation goes to the invoker this one replaced.
    /// </summary>
    public class CustomOperationInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker _innerInvoker;

        public CustomOperationInvoker(IOperationInvoker innerInvoker)
        {
            _innerInvoker = innerInvoker;
        }

        public object[] AllocateInputs()
        {
            return _innerInvoker.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            if (OperationContext.Current.Extensions.Find<PreflightDetected>() == null)
                return _innerInvoker.Invoke(instance, inputs, out outputs);

            outputs = new object[0];
            var reply = Message.CreateMessage(MessageVersion.None, null);
            reply.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = HttpStatusCode.OK, SuppressEntityBody = true });
            return reply;
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            return _innerInvoker.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return _innerInvoker.InvokeEnd(instance, out outputs, result);
        }

        /// <summary>
        /// Always synchronous, so preflights reach Invoke even when the replaced invoker is not.
        /// </summary>
        public bool IsSynchronous
        {
            get { return true; }
        }
    }
}
