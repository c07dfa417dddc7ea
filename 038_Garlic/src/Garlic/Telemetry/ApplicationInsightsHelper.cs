using System;

namespace ApplicationInsightsHelper
{
    /// <summary>
    /// Marks a class whose public method calls and property sets are reported as "Act" events, as
    /// ApplicationInsightsWeaver's LogMethod and LogSetValue aspects report them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ApplicationInsightsEventAttribute : Attribute
    {
    }

    /// <summary>
    /// The aspect a property's telemetry is handed to with RetargetTelemetry: the property is
    /// reported when it notifies a change rather than when its setter runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PropertyChangedAspect : Attribute
    {
    }
}
