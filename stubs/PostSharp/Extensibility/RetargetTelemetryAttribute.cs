// Stand-in for PostSharp (not served): RetargetTelemetry, which hands a member's telemetry to another
// aspect type. It weaves nothing.
using System;

namespace PostSharp.Extensibility
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RetargetTelemetryAttribute : Attribute
    {
        public RetargetTelemetryAttribute(Type aspectType)
        {
            AspectType = aspectType;
        }

        public Type AspectType { get; }
    }
}
