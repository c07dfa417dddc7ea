// Stand-in for PostSharp (not served): aspect roles and ordering attributes of PostSharp.Aspects.Dependencies.
using System;

namespace PostSharp.Aspects.Dependencies
{
    /// <summary>
    /// Only Order is defined here; PostSharp's enum also has other actions, such as Require and
    /// Conflict.
    /// </summary>
    public enum AspectDependencyAction
    {
        Order
    }

    public enum AspectDependencyPosition
    {
        Before,
        After
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAspectRoleAttribute : Attribute
    {
        public ProvideAspectRoleAttribute(string role)
        {
            Role = role;
        }

        public string Role { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AspectRoleDependencyAttribute : Attribute
    {
        public AspectRoleDependencyAttribute(AspectDependencyAction action, AspectDependencyPosition position, string role)
        {
            Action = action;
            Position = position;
            Role = role;
        }

        public AspectDependencyAction Action { get; }
        public AspectDependencyPosition Position { get; }
        public string Role { get; }
    }
}
