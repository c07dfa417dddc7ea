// Stand-in for PostSharp (not served): PostSharp.Serialization marks for aspect serialization.
using System;

namespace PostSharp.Serialization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class PSerializableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class SerializerAttribute : Attribute
    {
        /// <summary>
        /// This stub only records the type; unlike PostSharp, it never creates or calls that
        /// serializer.
        /// </summary>
        public SerializerAttribute(Type serializerType)
        {
            SerializerType = serializerType;
        }

        public Type SerializerType { get; }
    }

    public sealed class PortableFormatterConstructorContext
    {
    }
}
