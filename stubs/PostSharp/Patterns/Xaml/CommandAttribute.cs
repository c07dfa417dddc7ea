// Stand-in for PostSharp (not served): PostSharp.Patterns.Xaml.CommandAttribute. It weaves nothing;
// command properties are filled at construction by the binder in Utils.
using System;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Xaml
{
    [AttributeUsage(AttributeTargets.Property)]
    [Serializer(typeof(Serializer))]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute()
        {
        }

        protected CommandAttribute(PortableFormatterConstructorContext context)
        {
        }

        public string ExecuteMethod { get; set; }

        public string CanExecuteMethod { get; set; }

        /// <summary>
        /// Fills the method names left unset by convention: for "XCommand", ExecuteX or X, and
        /// CanExecuteX or CanX when the declaring type has such a member.
        /// </summary>
        public virtual void CompileTimeInitialize(LocationInfo targetLocation, AspectInfo aspectInfo)
        {
            string name = targetLocation.Name.EndsWith("Command", StringComparison.Ordinal)
                ? targetLocation.Name.Substring(0, targetLocation.Name.Length - "Command".Length)
                : targetLocation.Name;
            if (string.IsNullOrEmpty(ExecuteMethod))
            {
                ExecuteMethod = FindMember(targetLocation.DeclaringType, "Execute" + name, name);
            }
            if (string.IsNullOrEmpty(CanExecuteMethod))
            {
                CanExecuteMethod = FindMember(targetLocation.DeclaringType, "CanExecute" + name, "Can" + name);
            }
        }

        static string FindMember(Type type, params string[] names)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (string name in names)
            {
                if (type.GetMember(name, flags).Length > 0)
                {
                    return name;
                }
            }
            // When no member matches, the name stays null here, whereas PostSharp reports a build
            // error for a command without an execute method.
            return null;
        }

        public class Serializer : ReferenceTypeSerializer
        {
            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new CommandAttribute();
            }

            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                CommandAttribute attribute = (CommandAttribute)obj;
                initializationArguments.SetValue(nameof(ExecuteMethod), attribute.ExecuteMethod);
                initializationArguments.SetValue(nameof(CanExecuteMethod), attribute.CanExecuteMethod);
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                CommandAttribute attribute = (CommandAttribute)obj;
                attribute.ExecuteMethod = initializationArguments.GetValue<string>(nameof(ExecuteMethod));
                attribute.CanExecuteMethod = initializationArguments.GetValue<string>(nameof(CanExecuteMethod));
            }
        }
    }
}
