/*
 * Sends JSON requests through RestSharp to a base URL that is read from a delegate on every
 * request. GET, POST and PUT all funnel into Execute. Execute builds a new RestClient with the
 * current Timeout and URL, optionally serializes sending through a per-instance lock, and then
 * deserializes the body with Json.NET unless the transport failed or T is Empty.
 * RestHelperResponse bundles the raw response, the value and whether deserialization succeeded;
 * RequestOK combines these with the status code.
 */
using System;
using System.Net;
using Autofac;
using System.ServiceModel;
using System.ServiceModel.Web;
using Autofac.Core;
using Autofac.Extras.DynamicProxy;
using Castle.DynamicProxy;
using Newtonsoft.Json;
using RestSharp;

namespace Utils
{
    public class JsonRestClientHelperV2
    {
        /// <summary>
        /// One lock per helper instance, so only requests sent through the same instance are
        /// serialized.
        /// </summary>
        private object SingleRequestLock { get; } = new object();

        private Func<string> GetServiceURL { get; }

        public Uri FullBaseUrl
        {
            get
            {
                // The delegate is invoked on every access, so a changed URL takes effect on the
                // next request; a relative or malformed string throws UriFormatException.
                return new Uri(GetServiceURL.Invoke());
            }
        }

        /// <summary>
        /// RestSharp timeout in milliseconds, 500 by default.
        /// </summary>
        public int Timeout { get; set; } = 500;

        //Для ситуаций когда в текущем приложении запрос выполняется чаще чем 100 мс
        public bool UseSingleRequestLock { get; set; }

        public JsonRestClientHelperV2(Func<string> getServiceURL)
        {
            this.GetServiceURL = getServiceURL;
        }

        /// <summary>
        /// Passing Empty as T skips deserialization of the reply.
        /// </summary>
        public class Empty { }

        public RestHelperResponse<T> ExecuteGet<T>(string path)
            where T : new()
        {
            return Execute<T>(new RestRequest(path, Method.GET));
        }

        public RestHelperResponse<T> ExecutePost<T>(string path, dynamic data)
            where T : new()
        {
            return ExecuteWithData<T>(path, data, Method.POST);
        }

        public RestHelperResponse<T> ExecutePut<T>(string path, dynamic data)
            where T : new()
        {
            return ExecuteWithData<T>(path, data, Method.PUT);
        }

        public RestHelperResponse<T> ExecuteWithData<T>(string path, dynamic data, Method method)
            where T : new()
        {
            if (data == null)
                throw new ArgumentNullException(paramName: nameof(data), message: "data is null.");

            RestRequest request = new RestRequest(method);
            // RestSharp uses the name of a RequestBody parameter as its content type, so the
            // serialized JSON is sent as text/json.
            request.AddParameter("text/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);

            // Resolved relative to the client's BaseUrl.
            request.Resource = path;
            return Execute<T>(request);
        }

        public RestHelperResponse<T> Execute<T>(RestRequest request) where T : new()
        {
            var client = new RestClient
            {
                Timeout = Timeout,
                BaseUrl = FullBaseUrl
            };

            IRestResponse response;
            // The lock is held for the whole round trip, so one slow request can delay others on
            // this instance by up to Timeout.
            if (UseSingleRequestLock)
            {
                lock (SingleRequestLock)
                {
                    response = client.Execute(request);
                }
            }
            else
            {
                response = client.Execute(request);
            }

            T data = default(T);
            bool deserializeOk = false;
            // On a transport error, data stays default and deserializeOk stays false; error status
            // codes with a body are still deserialized.
            if ((response.ErrorException == null) && (typeof(T) != typeof(Empty)))
            {
                try
                {
                    data = JsonConvert.DeserializeObject<T>(response.Content);
                    deserializeOk = true;
                }
                catch (Exception exc)
                {
                    // Parse failures are logged and not rethrown; the caller sees DeserializeOk
                    // false.
                    exceptionLogger.logException(exc);
                }
            }

            return new RestHelperResponse<T>(response, data, deserializeOk);
        }

        public class RestHelperResponse<T>
                                where T : new()
        {
            public RestHelperResponse(IRestResponse response, T value, bool deserializeOk)
            {
                this.Response = response;
                this.Value = value;
                this.DeserializeOk = deserializeOk;
            }

            public T Value { get; }

            public IRestResponse Response { get; }

            public string RawValue => Response?.Content;

            /// <summary>
            /// A missing response is reported as NotFound.
            /// </summary>
            public HttpStatusCode ResponseCode => Response?.StatusCode ?? HttpStatusCode.NotFound;

            public bool DeserializeOk { get; }

            /// <summary>
            /// True only for 200, 201, 202, 302 or 304 with no transport error and a successful
            /// parse; for example, a 204 reply gives false.
            /// </summary>
            public bool RequestOK => DeserializeOk &&
                (Response.ErrorException == null) &&
                ((Response.StatusCode == HttpStatusCode.OK)
                    || (Response.StatusCode == HttpStatusCode.Created)
                    || (Response.StatusCode == HttpStatusCode.Accepted)
                    || (Response.StatusCode == HttpStatusCode.Found)
                    || (Response.StatusCode == HttpStatusCode.NotModified)
                );
        }
    }
}
