/*
 * Hands WCF the same object for every instance context, given once at construction.
 * ReleaseInstance does nothing, so this provider never disposes or replaces that object.
 */
using System.ServiceModel.Dispatcher;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WCFRestHelpPageGenerator.EndpointBehavior
{
    class SingletonInstanceProvider : IInstanceProvider
    {
        object instance;

        public SingletonInstanceProvider(object instance) { this.instance = instance; }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            return instance;
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return instance;
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {

        }
    }
}
