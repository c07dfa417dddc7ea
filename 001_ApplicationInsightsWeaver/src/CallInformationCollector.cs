/*
 * Writes the called method's class name, method name and first argument's text into a telemetry
 * item's properties, tagged as a method call.
 */
using System;
using System.Linq;
using Microsoft.ApplicationInsights.DataContracts;
using PostSharp.Aspects;

namespace ApplicationInsightsWeaver
{
    static class CallInformationCollector
    {
        /// <summary>
        /// Append Call Information to the Properties Property
        /// </summary>
        public static void AppendMethodCallInformation(MethodExecutionArgs args, ISupportProperties data)
        {
            Type type = args.Method.DeclaringType;
            // IDictionary.Add throws if a key already exists, so each telemetry item should pass
            // through here only once.
            data.Properties.Add("Class", type.Name);
            data.Properties.Add("Member", args.Method.Name);

            // A null first argument is stored as "<null>", and a method with no arguments gets an
            // empty value.
            if (args.Arguments.Count > 0)
            {
                var first = args.Arguments.First();
                if (first == null)
                {
                    data.Properties.Add("Val", "<null>");
                }
                else
                {
                    data.Properties.Add("Val", first.ToString());
                }
            }
            else
            {
                data.Properties.Add("Val", "");
            }

            data.Properties.Add("ActKind", "Method");
        }
    }
}
