using System;
using System.Diagnostics;
using System.IO;

namespace TraceFilters
{
    // This trace listener outputs messages that pass the TraceFilter, allowing for filtering
    // based on the Write and WriteLine functions.

    public class FilteredTextTraceListener: TextWriterTraceListener
    {
        public FilteredTextTraceListener(string fileName, string listenerName): base(fileName, listenerName)
        {
        }

        public FilteredTextTraceListener(TextWriter writer, string listenerName): base(writer, listenerName)
        {
        }

        // add a date time at the front of all messages.

        public bool AddDateTime { get; set; } = true;

        // virtual function to actual write a message

        public override void Write(string message)
        {
            // The filter sees the raw message before any date and time is added, so forbidden text
            // is matched against the caller's text only.
            if (Filter != null)
            {
                // check the filters does it allow this trace message to occur
                if (Filter.ShouldTrace(null, "", TraceEventType.Verbose, 0, message, null, null, null) == false)
                    return;
            }

            // write with date time if required

            if (AddDateTime == true && message != "")
                message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;

            // An empty message gets no prefix, so a bare Write("") adds nothing to the output.
            base.Write(message);
        }

        // virtual function to actual write a message and new line

        public override void WriteLine(string message)
        {
            // Same filter check as Write; a WriteLine that is filtered out also drops its line
            // ending.
            if (Filter != null)
            {
                // check the filters does it allow this trace message to occur
                if (Filter.ShouldTrace(null, "", TraceEventType.Verbose, 0, message, null, null, null) == false)
                    return;
            }

            // write with date time if required

            if (AddDateTime == true && message != "")
                message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;

            // The prefix is added per call, so a line built from several Write calls gets a
            // timestamp before each part.
            base.WriteLine(message);
        }
    }
}
