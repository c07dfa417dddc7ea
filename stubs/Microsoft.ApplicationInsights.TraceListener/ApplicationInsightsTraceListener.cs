// Stands in for Microsoft.ApplicationInsights.TraceListener (not served): a TraceListener that sends
// each trace line or event to Application Insights as a trace, through a TelemetryClient on the active
// telemetry configuration (its key, channel and initializers are the program's own set-up). Event
// types map onto severity levels; the listener's Filter applies to events.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Microsoft.ApplicationInsights.TraceListener
{
    public class ApplicationInsightsTraceListener : System.Diagnostics.TraceListener
    {
        private readonly object _pendingLock = new object();
        private readonly StringBuilder _pending = new StringBuilder();

        public ApplicationInsightsTraceListener()
        {
            TelemetryClient = new TelemetryClient(TelemetryConfiguration.Active);
        }

        protected TelemetryClient TelemetryClient { get; }

        /// <summary>
        /// Text written without a line end waits for the line's end (or a Flush) and goes as one trace.
        /// </summary>
        public override void Write(string message)
        {
            lock (_pendingLock)
                _pending.Append(message);
        }

        public override void WriteLine(string message)
        {
            string line;
            lock (_pendingLock)
            {
                line = _pending.Append(message).ToString();
                _pending.Clear();
            }
            Send(line, SeverityLevel.Verbose, null);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
                return;
            Send(message, ToSeverity(eventType), new TraceInfo(source, eventType, id));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
                return;
            var message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            Send(message, ToSeverity(eventType), new TraceInfo(source, eventType, id));
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
                return;
            Send(data?.ToString(), ToSeverity(eventType), new TraceInfo(source, eventType, id));
        }

        public override void Flush()
        {
            string rest;
            lock (_pendingLock)
            {
                rest = _pending.ToString();
                _pending.Clear();
            }
            if (rest.Length > 0)
                Send(rest, SeverityLevel.Verbose, null);
            TelemetryClient.Flush();
        }

        private void Send(string message, SeverityLevel severity, TraceInfo info)
        {
            var telemetry = new TraceTelemetry(message ?? "", severity);
            if (info != null)
            {
                if (!string.IsNullOrEmpty(info.Source))
                    telemetry.Properties["TraceSource"] = info.Source;
                telemetry.Properties["EventType"] = info.EventType.ToString();
                telemetry.Properties["EventId"] = info.Id.ToString(CultureInfo.InvariantCulture);
            }
            TelemetryClient.TrackTrace(telemetry);
        }

        private static SeverityLevel ToSeverity(TraceEventType eventType)
        {
            switch (eventType)
            {
                case TraceEventType.Critical:
                    return SeverityLevel.Critical;
                case TraceEventType.Error:
                    return SeverityLevel.Error;
                case TraceEventType.Warning:
                    return SeverityLevel.Warning;
                case TraceEventType.Information:
                    return SeverityLevel.Information;
                default:
                    return SeverityLevel.Verbose;
            }
        }

        private sealed class TraceInfo
        {
            public TraceInfo(string source, TraceEventType eventType, int id)
            {
                Source = source;
                EventType = eventType;
                Id = id;
            }

            public string Source { get; }
            public TraceEventType EventType { get; }
            public int Id { get; }
        }
    }
}
