/*
 * Hosts a one-operation WCF web service on a free loopback port. It checks that
 * HelpPageEndpointBehavior serves the given HTML as text/html at the endpoint root while the /ping
 * operation keeps answering.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using WCFRestHelpPageGenerator.EndpointBehavior;
using Xunit;

namespace WCFRestHelpGenerator.Tests
{
    [ServiceContract]
    public interface IPing
    {
        [OperationContract, WebGet(UriTemplate = "/ping")]
        string Ping();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class PingService : IPing
    {
        public string Ping() => "pong";
    }

    public class HelpPageEndpointBehaviorTests
    {
        /// <summary>
        /// Makes a plain GET with a five-second timeout and returns the body together with the
        /// response content type.
        /// </summary>
        static string Get(string url, out string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 5000;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                contentType = response.ContentType;
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ServesHtmlAtEndpointRootBesideTheOperations()
        {
            // Binding port 0 lets the system choose a free port. The listener is stopped right
            // away so the service host can bind it instead.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = "http://127.0.0.1:" + port + "/svc";
            var host = new WebServiceHost(new PingService(), new Uri(url));
            host.AddServiceEndpoint(typeof(IPing), new WebHttpBinding(), "");
            host.Description.Endpoints[0].Behaviors.Add(new WebHttpBehavior());
            host.Description.Endpoints[0].Behaviors.Add(new HelpPageEndpointBehavior("<html><head><title>T</title></head><body><p>HELP</p></body></html>"));
            host.Open();
            try
            {
                Assert.Contains("<p>HELP</p>", Get(url, out var type));
                Assert.Equal("text/html", type);
                Assert.Contains("pong", Get(url + "/ping", out _));
            }
            finally
            {
                // Abort tears the host down at once, even with a request still open, and it runs
                // even when an assertion fails.
                host.Abort();
            }
        }
    }
}
