/*
 * Finds, by reflection, the method on a type that is marked for intercept initialization.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.ApplicationInsights.DataContracts;

namespace ApplicationInsightsWeaver
{
    /// <summary>
    ///     Specifies the intercept initialization method
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    [Serializable]
    public class InterceptTelemetryAttribute : Attribute
    {
        public static MethodInfo FindMethod(Type declaringType)
        {
            // The attribute is matched by name only, and the method must take exactly one
            // parameter whose type implements ISupportProperties; if several methods match, only
            // one is returned, and null is returned when none do.
            return declaringType.GetRuntimeMethods().FirstOrDefault(x => x.CustomAttributes.Any(y => y.AttributeType.Name == "InterceptTelemetryAttribute") && x.GetParameters().Count() == 1 && x.GetParameters()[0].ParameterType.GetInterfaces().Contains(typeof(ISupportProperties)));
        }
    }
}
