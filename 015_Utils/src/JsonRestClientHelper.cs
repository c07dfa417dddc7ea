/*
 * Sends JSON REST requests through RestSharp to a base URL produced by a caller-supplied delegate,
 * and can run a caller-supplied action repeatedly on a background loop. Each request builds a
 * fresh RestClient with the current Timeout and base URL and serializes any body with Json.NET.
 * The typed calls deserialize the reply into T and return default(T) instead of throwing on
 * transport or parse errors. The loop starts in the constructor that receives a non-null action
 * and runs until Dispose cancels the shared token source.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Utils
{
    public class JsonRestClientHelper : IDisposable
    {
        System.Func<string> GetServiceURL { get; }
        /// <summary>
        /// The delegate is called on every access, so each request uses the service URL current at
        /// that moment; a string that is not an absolute URI makes the Uri constructor throw.
        /// </summary>
        public System.Uri FullBaseUrl => new System.Uri(GetServiceURL());
        private Action PeriodicAction { get; }
        /// <summary>
        /// Pause after each PeriodicAction call; it is reread on every pass, so a change takes
        /// effect at the next wait.
        /// </summary>
        public TimeSpan StateUpdatingInteval { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Milliseconds, handed to each new RestClient.
        /// </summary>
        public int Timeout { get; set; } = 500;

        private CancellationTokenSource Cts { get; } = new CancellationTokenSource();


        public JsonRestClientHelper(Func<string> getServiceURL, Action actionToCallPreiodically)
        {
            GetServiceURL = getServiceURL;
            PeriodicAction = actionToCallPreiodically;
            // The properties above are assigned first because the loop may call PeriodicAction on
            // a pool thread before this constructor returns.
            if(PeriodicAction != null)
                UpdateValuesInLoop(Cts.Token);
        }
        /// <summary>
        /// Starts no loop, so for such an instance Dispose has nothing to stop and only sets the
        /// disposed flag.
        /// </summary>
        public JsonRestClientHelper(Func<string> getServiceURL)
        {
            GetServiceURL = getServiceURL;
        }

        public void ExecutePost(string path)
        {
            var request = new RestRequest(Method.POST);
            request.Resource = path;
            Execute<Object>(request);
        }

        public void ExecutePut(string path)
        {
            var request = new RestRequest(Method.PUT);
            request.Resource = path;
            Execute<Object>(request);
        }
        public T ExecutePost<T>(string path) where T : new()
        {
            var request = new RestRequest(Method.POST);
            request.Resource = path;
            return Execute<T>(request);
        }
        public T ExecutePut<T>(string path) where T : new()
        {
            var request = new RestRequest(Method.PUT);
            request.Resource = path;
            return Execute<T>(request);
        }
        public void ExecutePost(string path, Object data)
        {
            if (data == null)
                throw new System.ArgumentNullException("data", "data is null.");
            var request = new RestRequest(Method.POST);
            // The body is the Json.NET text of data, sent with content type text/json; a null data
            // is rejected above before any request is built.
            request.AddParameter("text/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
            request.Resource = path;
            Execute<Object>(request);
        }

        public T ExecutePost<T>(string path, Object data) where T : new()
        {
            if (data == null)
                throw new System.ArgumentNullException("data", "data is null.");
            var request = new RestRequest(Method.POST);
            request.AddParameter("text/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
            request.Resource = path;
            return Execute<T>(request);
        }
        public void ExecutePut(string path, Object data)
        {
            if (data == null)
                throw new System.ArgumentNullException("data", "data is null.");
            var request = new RestRequest(Method.PUT);
            request.AddParameter("text/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
            request.Resource = path;
            Execute<Object>(request);
        }
        public T ExecuteGet<T>(string path) where T : new()
        {
            var request = new RestRequest(Method.GET);
            request.Resource = path;
            return Execute<T>(request);
        }
        public string ExecuteGetAsString(string path)
        {
            var request = new RestRequest(Method.GET);
            request.Resource = path;
            // Returns the raw body without looking at the status code or at a transport error.
            return Execute(request).Content;
        }

        /// <summary>
        /// Only a transport failure, reported in ErrorException, short-circuits to default(T); an
        /// HTTP error status is not checked, so its body is still parsed. For example, a 404 with
        /// an HTML body makes DeserializeObject throw, the exception is logged and null is returned
        /// for a reference type T.
        /// </summary>
        public T Execute<T>(RestRequest request) where T : new()
        {
            var client = new RestClient
            {
                Timeout = this.Timeout,
                BaseUrl = FullBaseUrl
            };
            var response = client.Execute(request);
            if (response.ErrorException != null)
                return default(T);
            // return if error/exception
            try
            {
                return JsonConvert.DeserializeObject<T>(response.Content);
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                return default(T);
            }
        }
        public IRestResponse Execute(RestRequest request)
        {
            var client = new RestClient
            {
                Timeout = this.Timeout,
                BaseUrl = FullBaseUrl
            };
            return client.Execute(request);
        }


        /// <summary>
        /// The task is not awaited or kept. An exception from PeriodicAction is logged and polling
        /// continues.
        /// </summary>
        private void UpdateValuesInLoop(CancellationToken cancel)
        {
            // Cancellation is checked only at the top of each pass. If Dispose cancels during the
            // wait or during PeriodicAction, the delay returns at once without throwing and the
            // loop ends, so no new call starts after cancellation.
            Task.Factory.StartNew(async () =>
            {
                while (!cancel.IsCancellationRequested)
                {
                    try
                    {
                        PeriodicAction.Invoke();
                    }
                    catch (Exception e)
                    {
                        exceptionLogger.logException(e);
                    }
                    // The cast truncates, so an interval of 1.9 ms waits 1 ms.
                    await PutTaskDelay((int)StateUpdatingInteval.TotalMilliseconds, cancel);
                }
            });
        }

        private static async Task PutTaskDelay(int milliseconds, CancellationToken cancel)
        {
            try
            {
                await Task.Delay(milliseconds, cancel);
            }
            catch (TaskCanceledException)
            {
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes every Dispose call after the first do nothing; disposal only stops
        /// the polling loop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Cts?.Cancel();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
