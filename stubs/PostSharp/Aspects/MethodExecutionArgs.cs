// Stand-in for PostSharp (not served): PostSharp.Aspects.MethodExecutionArgs.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Lacks PostSharp's ReturnValue, FlowBehavior and MethodExecutionTag.
    /// </summary>
    public class MethodExecutionArgs
    {
        public MethodExecutionArgs(object instance, Arguments arguments)
        {
            Instance = instance;
            Arguments = arguments;
        }

        public object Instance { get; }
        public Arguments Arguments { get; }
        public MethodBase Method { get; set; }
        public Exception Exception { get; set; }
    }
}
