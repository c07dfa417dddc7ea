/*
 * Finds, by reflection, the method on a type that is marked to modify telemetry before it is sent.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.ApplicationInsights.DataContracts;

namespace ApplicationInsightsWeaver
{
    /// <summary>
    ///     Specifies the method that modifies telemetry before it is sent
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)] 
    [Serializable]
    public class ModifyTelemetryAttribute : Attribute
    {
        public static MethodInfo FindMethod(Type decalringType)
        {
            // Any attribute named ModifyTelemetryAttribute counts, whatever its namespace; the
            // method must take one parameter whose type implements ISupportProperties, otherwise
            // null is returned.
            return decalringType.GetRuntimeMethods().FirstOrDefault(x => x.CustomAttributes.Any(y => y.AttributeType.Name == "ModifyTelemetryAttribute") && x.GetParameters().Count() == 1 && x.GetParameters()[0].ParameterType.GetInterfaces().Contains(typeof(ISupportProperties)));
        }
    }
}
