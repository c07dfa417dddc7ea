/*
 * Holds one endpoint and HTML string fixed at construction and answers each request with a new
 * HelpPageMessage built from them; the incoming message is never read, so every request gets the
 * same page.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace WCFRestHelpPageGenerator.EndpointBehavior
{
    class HelpPageService
    {
        ServiceEndpoint endpoint;
        string HtmlToReturn { get; }

        public HelpPageService(ServiceEndpoint endpoint, string htmlToReturn)
        {
            this.endpoint = endpoint;
            this.HtmlToReturn = htmlToReturn;
        }

        public Message Process(Message input)
        {
            Message reply = new HelpPageMessage(endpoint, HtmlToReturn);
           
            return reply;
        }
    }
}
