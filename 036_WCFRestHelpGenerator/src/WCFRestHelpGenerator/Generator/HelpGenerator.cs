/*
 * Produces the HTML help page for a service type. It gets the method data from the collector, sets
 * the name and URL from the options, and fills each method's example JSON and URI. It then hands
 * the result to the HTML builder. The object creator and example generator are built here from the
 * given finder and serializer, so one creator serves every method of this generator. A wildcard
 * host in the URL is swapped for a local address first.
 */
namespace WCFRestHelpGenerator.Generator
{
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceModel.Web;

    public class HelpGenerator
    {
        private IPreMadeObjectFinder PreMadeObjectFinder { get; }
        private IExampleObjectCreator ExampleObjectCreator { get; }
        private ISerializer Serializer { get; }
        private ServiceDataCollector ServiceDataCollector { get; } = new ServiceDataCollector();
        private ExampleCodeGenerator ExampleCodeGenerator { get; }
        private IHtmlBuilder HtmlBuilder { get; }

        public HelpGenerator(ISerializer serializer, IPreMadeObjectFinder premadeFinder, IHtmlBuilder htmlBuilder)
        {
            Serializer = serializer;
            PreMadeObjectFinder = premadeFinder;
            HtmlBuilder = htmlBuilder;

            ExampleObjectCreator = new ExampleObjectCreator(premadeFinder);
            ExampleCodeGenerator = new ExampleCodeGenerator(ExampleObjectCreator, serializer);
        }

        /// <summary>
        /// Returns the local address used to reach the first probe address that succeeds, and falls
        /// back to the loopback address when both attempts fail.
        /// </summary>
        private static IPAddress GetDefaultIP()
        {
       
            // Will try local networks first, because they are likely to be used :)
            var toReturn = GetDefaultIPWithAddress("10.0.2.4");
            if (toReturn == null) toReturn = GetDefaultIPWithAddress("169.254.2.4");
            // Local host last
            if (toReturn == null) return IPAddress.Parse("127.0.0.1");
            return toReturn;
        }
        private static IPAddress GetDefaultIPWithAddress(string IpAddress)
        {
            try
            {
                // Connect via an arbitrary port, to validate we're IPv4, not IPv6
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    // Connecting a UDP socket sends no data. It only picks the local endpoint the
                    // system would use to reach the target, and that endpoint's address is what
                    // this method returns.
                    socket.Connect(IpAddress, 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    return endPoint.Address;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// This is the main method which will generate a help page for the given service type
        /// </summary>
        public string Run(System.Type service, HelpGeneratorOptions options)
        {
            if (options.ServiceFullUrl.Contains("://0.0.0.0"))
            {

                var localIp = GetDefaultIP();
                options.ServiceFullUrl = options.ServiceFullUrl.Replace("://0.0.0.0", "://" + localIp.ToString());

            }
            var serviceData = ServiceDataCollector.GetServiceData(service);
            serviceData.ServiceName = options.ServiceName;
            serviceData.AbsoluteServiceUrl = options.ServiceFullUrl;
            // Examples are generated after the name and URL are set, so the builder receives
            // methods whose mock fields are already filled.
            serviceData.Methods.ForEach(x => ExampleCodeGenerator.GenerateExamples(x));
            return HtmlBuilder.BuildHtml(serviceData);
        }
    }
}
