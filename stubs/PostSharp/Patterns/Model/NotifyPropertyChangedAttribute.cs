// Stand-in for PostSharp (not served): PostSharp.Patterns.Model attributes. They weave nothing;
// classes that carry [NotifyPropertyChanged] notify through PropertyChanged.Fody.
using System;

namespace PostSharp.Patterns.Model
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class NotifyPropertyChangedAttribute : Attribute
    {
        public bool InheritedOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ReferenceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class NotChildPropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class SafeForDependencyAnalysisAttribute : Attribute
    {
    }

    /// <summary>
    /// An event marked with it keeps ordinary strong references to its handlers here, unlike
    /// PostSharp, which holds them weakly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class WeakEventAttribute : Attribute
    {
    }
}
