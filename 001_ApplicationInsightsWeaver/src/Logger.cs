/*
 * Sends telemetry through one shared TelemetryClient, created when the class is first used.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace ApplicationInsightsWeaver
{
    public static class Logger
    {
        public static TelemetryClient Client = new TelemetryClient();

        public static void TrackEvent(EventTelemetry data)
        {
            Client.TrackEvent(data);
        }

        public static void TrackException(ExceptionTelemetry data)
        {
            Client.TrackException(data);
            // Flushing pushes exception data out at once, while events stay in the client's
            // buffer.
            Client.Flush();
        }
    }
}
