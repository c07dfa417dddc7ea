/*
 * Sends JSON requests to one REST endpoint and turns each reply into a typed value. The
 * constructor fixes the base URL from a host constant, the port, the API version and the endpoint
 * name. ExecuteRequestAsync builds a new RestSharp client for every request, attaches the message
 * as a JSON body, runs the call and converts the outcome into a RestClientResponse. Both public
 * methods unwrap only Response, so the status code and error text reach callers only through
 * values that implement IStatusContainingMessage. Request failures are written to Trace and yield
 * a substitute value.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using RestSharp;
using RestSharp.Serialization.Json;

namespace LightComposer.Device.TriggerControl.TriggerRest
{

    public class LaserRestClient
    {
        private const string IpAddress = "http://10.1.251.1";
        private const string ApiVersion = "v1";
        /// <summary>
        /// Per-request timeout in milliseconds, as RestSharp reads RestRequest.Timeout.
        /// </summary>
        private const int Timeout = 200;
        private readonly string _apiUrl;
        private readonly JsonSerializer _serializer;
        public LaserRestClient(string port, string endPointName)
        {
            _serializer = new JsonSerializer();
            // For port "8080" and endpoint "trigger", the URL is the host constant followed by
            // ":8080/v1/trigger"; the resource passed per request is appended after that.
            _apiUrl = $"{IpAddress}:{port}/{ApiVersion}/{endPointName}";
        }

        private async Task<RestClientResponse<TResponse>> ExecuteRequestAsync<TResponse>(string resource, RestClientMethod method, object message)
        {
            // Maps RestClientMethod onto RestSharp's Method by name, ignoring case, so Put becomes
            // Method.PUT. Because this runs before the try block, a name with no matching Method
            // value makes Enum.Parse throw to the caller.
            Method resultMethod = (Method)Enum.Parse(typeof(Method), method.ToString(), true);
            RestClient client = new RestClient(_apiUrl);
            var request = new RestRequest(resource, resultMethod) { Timeout = Timeout };
            try
            {
                if (message != null)
                {
                    // Strings are sent as they are; any other object is serialized to JSON first,
                    // so an int 3 becomes the body text 3.
                    if (!(message is string messageString))
                        messageString = _serializer.Serialize(message);
                    if (messageString != null)
                    {
                        if (method.Equals(Method.POST))
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(messageString);
                            request.AddParameter("application/json", bytes, ParameterType.RequestBody);
                        }
                        else
                        {
                            request.AddParameter("application/json", messageString, ParameterType.RequestBody);
                        }
                    }
                }

                Task<IRestResponse> responseTask = null;

                // The request is started on the calling thread; no dispatcher is needed.
                responseTask = client.ExecuteAsync(request);
                if (responseTask==null)
                    return RestClientResponse<TResponse>.Failure((TResponse)Activator.CreateInstance(typeof(TResponse)), 500, "Unknown error");

                // Blocks on Result until the response arrives or the timeout expires, even though
                // the method is async.
                IRestResponse restResponse = responseTask.Result;

                if (restResponse.IsSuccessful)
                {
                    // String callers get the raw body text; every other type is deserialized from
                    // the JSON content.
                    if (typeof(TResponse) == typeof(string))
                        return RestClientResponse<TResponse>.Success((TResponse)(object)restResponse.Content);

                    return RestClientResponse<TResponse>.Success(_serializer.Deserialize<TResponse>(restResponse));
                }

                // Logs the transport error message when there is one, otherwise the exception. The
                // failure keeps the HTTP status code and uses the response body as the error text.
                Trace.WriteLine(string.IsNullOrEmpty(restResponse.ErrorMessage) ? $"Error: {restResponse.ErrorException}" : $"Error: {restResponse.ErrorMessage}");
                return typeof(TResponse) == typeof(string) ? RestClientResponse<TResponse>.Failure((TResponse)(object) string.Empty, (int)restResponse.StatusCode, restResponse.Content) : RestClientResponse<TResponse>.Failure((TResponse)Activator.CreateInstance(typeof(TResponse)), (int)restResponse.StatusCode, restResponse.Content);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Exception: {e.Message}");
            }

            // Reached only after an exception is caught. It reports code 500 with a default
            // instance, or with an empty string when the requested type is string.
            return typeof(TResponse) == typeof(string) ? RestClientResponse<TResponse>.Failure((TResponse)(object) string.Empty, 500, "Unknown error") : RestClientResponse<TResponse>.Failure((TResponse)Activator.CreateInstance(typeof(TResponse)), 500, "Unknown error");
        }

        public async Task<TResponse> GetResponseAsync<TResponse>(string resource, RestClientMethod method, object message)
        {
            return (await ExecuteRequestAsync<TResponse>(resource, method, message)).Response;
        }
        /// <summary>
        /// Runs the request on the thread pool and blocks for its result, giving a synchronous form
        /// of GetResponseAsync.
        /// </summary>
        public TResponse GetResponse<TResponse>(string resource, RestClientMethod method, object message)
        {
            return Task.Run(async () =>
                await ExecuteRequestAsync<TResponse>(resource, method, message)).Result.Response;
        }
    }
}
