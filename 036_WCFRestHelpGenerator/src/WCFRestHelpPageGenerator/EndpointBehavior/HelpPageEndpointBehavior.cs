/*
 * Adds a second dispatcher to an endpoint's channel dispatcher that answers requests to the
 * endpoint address with fixed HTML. ApplyDispatchBehavior is the only hook that does work: it
 * wraps the HTML in a HelpPageService, gives that one instance to a dispatcher matching any
 * contract at the endpoint address, and sends every message through the unhandled-operation
 * invoker. CreateFromDefaultHelpPage produces HTML for the constructor.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace WCFRestHelpPageGenerator.EndpointBehavior
{
    /// <summary>
    /// Serves a fixed HTML page at the root address of the endpoint it is added to.
    /// </summary>
    public class HelpPageEndpointBehavior : IEndpointBehavior
    {
        string HtmlToReturn { get; }

        public HelpPageEndpointBehavior(string htmlToReturn)
        {
            this.HtmlToReturn = htmlToReturn;
        }

        /// <summary>
        /// Builds the page from the built-in WCF help of the service at ignorableRootUrl + "/" + serviceName.
        /// </summary>
        public static string CreateFromDefaultHelpPage(string ignorableRootUrl, string serviceName, string cssToEmbed)
        {
            // HelpGenerator receives the CSS through Options and returns the page as one string.
            return new HelpGenerator().Generate(ignorableRootUrl, serviceName, new Options { CSSToEmbed = cssToEmbed });
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            HelpPageService service = new HelpPageService(endpoint, HtmlToReturn);

            EndpointDispatcher helpDispatcher = new EndpointDispatcher(endpoint.Address, "HelpPage", "");
            helpDispatcher.AddressFilter = new EndpointAddressMessageFilter(endpoint.Address);
            helpDispatcher.ContractFilter = new MatchAllMessageFilter();
            // One above the service's own dispatcher, so this one is tried first; the address
            // filter keeps it to the endpoint address itself.
            helpDispatcher.FilterPriority = endpointDispatcher.FilterPriority + 1;

            DispatchRuntime runtime = helpDispatcher.DispatchRuntime;
            runtime.InstanceContextProvider = new SimpleInstanceContextProvider();
            // Every request is served by the same HelpPageService instance.
            runtime.InstanceProvider = new SingletonInstanceProvider(service);
            runtime.UnhandledDispatchOperation.Formatter = new PassthroughMessageFormatter();
            runtime.UnhandledDispatchOperation.Invoker = new HelpPageInvoker(service);

            // Added to the same channel dispatcher, so the page is served on the service's own
            // listener and address.
            endpointDispatcher.ChannelDispatcher.Endpoints.Add(helpDispatcher);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
