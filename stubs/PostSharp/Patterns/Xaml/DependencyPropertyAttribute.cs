// Stand-in for PostSharp (not served): PostSharp.Patterns.Xaml.DependencyPropertyAttribute. It
// weaves nothing; such properties are registered in place as DependencyProperties.
using System;

namespace PostSharp.Patterns.Xaml
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DependencyPropertyAttribute : Attribute
    {
        public string PropertyChangedMethod { get; set; }
    }
}
