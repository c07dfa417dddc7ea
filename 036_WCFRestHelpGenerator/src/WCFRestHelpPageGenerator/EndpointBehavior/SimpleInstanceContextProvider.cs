using System.ServiceModel.Dispatcher;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WCFRestHelpPageGenerator.EndpointBehavior
{
    /// <summary>
    /// Never reuses a context. Returning null makes WCF create a new InstanceContext for each
    /// message.
    /// </summary>
    class SimpleInstanceContextProvider : IInstanceContextProvider
    {
        public InstanceContext GetExistingInstanceContext(System.ServiceModel.Channels.Message message, IContextChannel channel)
        {
            return null;
        }

        public void InitializeInstanceContext(InstanceContext instanceContext, System.ServiceModel.Channels.Message message, IContextChannel channel)
        {
            // do nothing
        }

        public bool IsIdle(InstanceContext instanceContext)
        {
            // Contexts are always reported idle, so each is closed once its message is done. The callback given to NotifyIdle is never invoked.
            return true;
        }

        public void NotifyIdle(InstanceContextIdleCallback callback, InstanceContext instanceContext)
        {
            // do nothing
        }
    }

}
