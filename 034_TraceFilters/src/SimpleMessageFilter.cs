using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TraceFilters
{
    // Basic filtering for trace messages.

    public class SimpleMessageFilter : TraceFilter
    {
        // constructor

        public SimpleMessageFilter()
        {
        }

        // filtering rules - list of forbidden text

        public List<string> ForbiddenText { get; private set; } = new List<string>()
        {
            "Xccelerator",
            "Direct3D9"
        };

        // implement filtering in this function

        public override bool ShouldTrace(TraceEventCache cache, string source, TraceEventType eventType, int id, 
                                string formatOrMessage, object[] args, object data1, object[] data)
        {
            // filter it out?

            if
            (
                formatOrMessage != null && ForbiddenText.Any(f => formatOrMessage.Contains(f))
            )
            {
                // Any single forbidden entry appearing anywhere in the message, case-sensitively,
                // drops it; an empty string in the list would drop every message.
                return false;
            }

            // A null message is always allowed through, since there is no text to match.
            return true;
        }

    }

}
