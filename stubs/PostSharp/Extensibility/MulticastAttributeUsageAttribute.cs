// Stand-in for PostSharp (not served): PostSharp.Extensibility multicast targets.
using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// PostSharp's enum has more targets than these two.
    /// </summary>
    [Flags]
    public enum MulticastTargets
    {
        Method = 64,
        Property = 512
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MulticastAttributeUsageAttribute : Attribute
    {
        public MulticastAttributeUsageAttribute(MulticastTargets validOn)
        {
            ValidOn = validOn;
        }

        public MulticastTargets ValidOn { get; }
    }
}
