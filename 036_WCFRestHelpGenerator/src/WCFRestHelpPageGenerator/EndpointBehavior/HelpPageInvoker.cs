/*
 * Runs the help page operation synchronously by handing the request message to a HelpPageService
 * and returning its reply. It expects one input slot, which AllocateInputs creates and
 * PassthroughMessageFormatter.DeserializeRequest fills with the raw Message. The result goes back
 * through SerializeReply unchanged. Asynchronous invocation throws NotSupportedException, and
 * IsSynchronous returns true to match.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;


namespace WCFRestHelpPageGenerator.EndpointBehavior
{
    class HelpPageInvoker : IOperationInvoker
    {
        HelpPageService service;

        public HelpPageInvoker(HelpPageService service)
        {
            this.service = service;
        }

        public object[] AllocateInputs()
        {
            return new object[1];
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            outputs = new object[0];
            return service.Process((Message)inputs[0]);
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public bool IsSynchronous
        {
            get { return true; }
        }
    }
}
