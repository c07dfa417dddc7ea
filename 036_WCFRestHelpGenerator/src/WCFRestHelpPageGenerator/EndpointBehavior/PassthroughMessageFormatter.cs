/*
 * Skips WCF serialization both ways: the raw request Message becomes parameters[0], and the
 * operation's result is cast back to Message as the reply.
 */
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;

namespace WCFRestHelpPageGenerator.EndpointBehavior
{
    class PassthroughMessageFormatter : IDispatchMessageFormatter
    {
        public void DeserializeRequest(Message message, object[] parameters)
        {
            parameters[0] = message;
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            return (Message)result;
        }
    }
}
