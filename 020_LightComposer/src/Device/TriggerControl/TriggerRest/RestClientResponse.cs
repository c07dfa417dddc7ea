/*
 * Carries the outcome of one REST call: the decoded value, a success flag, a numeric response code
 * and an error text. The Success and Failure factories also copy the status onto the value itself
 * when it implements IStatusContainingMessage. Callers that keep only Response can therefore still
 * see whether the call worked.
 */
namespace LightComposer.Device.TriggerControl.TriggerRest
{
    public class RestClientResponse<T>
    {
        public T Response { get; private set; }
        public bool IsSuccessful { get; set; }
        public string Error { get; set; }
        public int ResponseCode { get; set; }

        /// <summary>
        /// Success always records code 200 and an empty error.
        /// </summary>
        public static RestClientResponse<T> Success(T response)
        {
            if (response is IStatusContainingMessage responseMessage)
                responseMessage.IsSuccessful = true;
            return new RestClientResponse<T>
            {
                Response = response,
                ResponseCode = 200,
                Error = string.Empty,
                IsSuccessful = true
            };
        }

        /// <summary>
        /// Failure stores the code and text it is given, for example 500 and "Unknown error", both
        /// on the wrapper and on a status-carrying value.
        /// </summary>
        public static RestClientResponse<T> Failure(T response, int responseCode, string error)
        {
            if (response is IStatusContainingMessage responseMessage)
            {
                responseMessage.IsSuccessful = false;
                responseMessage.Error = error;
            }
            return new RestClientResponse<T>
            {
                Response = response,
                ResponseCode = responseCode,
                Error = error,
                IsSuccessful = false
            };
        }
    }
}
