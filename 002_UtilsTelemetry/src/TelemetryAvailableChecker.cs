/*
 * Probes whether the Application Insights service can be reached from this machine, trying an
 * authenticated query against its REST API first and, only if that fails, a plain GET to the
 * ingestion endpoint.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Utils.Telemetry
{
    public class TelemetryAvailableChecker
    {
        public static bool IsTelemetryServerReachable()
        {
            bool isAvailable = IsTelemetryServerReachableTryOnce();
            if (!isAvailable)
            {
                isAvailable = IsTelemetryServerReachableTryOnceV2();
            }

            return isAvailable;
        }

        /// <summary>
        /// Blocks for up to 4000 ms on the query; success means any 2xx reply, and any exception,
        /// including the one raised when the timeout cancels the request, yields false.
        /// </summary>
        private static bool IsTelemetryServerReachableTryOnce()
        {
            string theCommandToCheckServerURL = @"https://api.applicationinsights.io/beta/apps/{0}/{1}/{2}";
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("x-api-key", "DEMO_KEY");
            string url = String.Format(theCommandToCheckServerURL, "DEMO_APP", "events", @"$all?$top=3");

            try
            {
                var cts = new CancellationTokenSource(4000);
                System.Threading.Tasks.Task<HttpResponseMessage> response = client.GetAsync(url, cts.Token);
                return response.Result.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A reachable ingestion endpoint is expected to answer this GET with 405 Method Not
        /// Allowed; any other status, the 4000 ms timeout or any exception counts as unreachable.
        /// </summary>
        private static bool IsTelemetryServerReachableTryOnceV2()
        {
            // base on https://docs.microsoft.com/en-us/azure/azure-monitor/app/platforms#check-your-endpoint-addresses

            string url = "https://dc.services.visualstudio.com/v2/track";
            HttpClient client = new HttpClient();
            try
            {
                var cts = new CancellationTokenSource(4000);
                System.Threading.Tasks.Task<HttpResponseMessage> response = client.GetAsync(url, cts.Token);
                return response.Result.StatusCode == HttpStatusCode.MethodNotAllowed; // expect this result, otherwise we don't have internet connection
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
