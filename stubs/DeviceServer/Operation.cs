// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: how its operations answer when they fail. A fault that leaves a self-hosted WCF
// operation ends the whole process under Mono, so every operation runs its body through here.
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceModel.Web;

namespace DeviceServer
{
    /// <summary>
    /// A request the device refuses (a motor out of range, an unknown GUID, ...); it is answered
    /// with 400 and the message, any other fault with 500.
    /// </summary>
    public class RefusedException : Exception
    {
        public RefusedException(string message) : base(message)
        {
        }
    }

    public static class Operation
    {
        /// <summary>
        /// For operations whose result has no room for a failure: the fault becomes the reply's
        /// status and status text, and the body is whenFailed (default when not given).
        /// </summary>
        public static T Run<T>(Func<T> body, Func<T> whenFailed = null)
        {
            try
            {
                return body();
            }
            catch (Exception e)
            {
                SetFailedStatus(e);
                return whenFailed == null ? default(T) : whenFailed();
            }
        }

        public static void Run(Action body)
        {
            Run<object>(() =>
            {
                body();
                return null;
            });
        }

        /// <summary>
        /// For operations whose result carries a message: the fault is answered with that shape.
        /// </summary>
        public static T Answer<T>(Func<T> body, Func<string, T> failure)
        {
            try
            {
                return body();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed: " + e);
                return failure(e.Message);
            }
        }

        private static void SetFailedStatus(Exception e)
        {
            Trace.WriteLine("Failed: " + e);
            var response = WebOperationContext.Current?.OutgoingResponse;
            if (response == null)
                return;
            response.StatusCode = e is RefusedException ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError;
            // The status line holds one line only.
            response.StatusDescription = e.Message.Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
