using System;
using System.Linq;
using Microsoft.ApplicationInsights.DataContracts;

namespace ApplicationInsightsWeaver
{
    /// <summary>
    ///     Excludes a method or property from telemetry
    /// </summary>
    [AttributeUsage(AttributeTargets.Method|AttributeTargets.Property, Inherited = true)] 
    [Serializable]
    public class IgnoreTelemetryAttribute : Attribute
    {
    }
}
