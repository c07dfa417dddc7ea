// Stand-in for PostSharp (not served): the aspect attributes that the code puts on its view models,
// views and their members in PostSharp.Patterns.Xaml. They weave nothing: the classes raise their own
// PropertyChanged, register their DependencyProperties in place and have their commands bound by the
// binder in Utils.
using System;

namespace PostSharp.Patterns.Xaml
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DependencyObjectAspectAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DependencyObjectInstanceAspectAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DependencyObjectAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DependencyObjectInstanceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class DMAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
    public sealed class LogAspectAttribute : Attribute
    {
    }

    /// <summary>
    /// Keeps the command aspect provider off a class or member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class XamlCommandAspectProviderIgnoreAttribute : Attribute
    {
    }
}
