// Stand-in for PostSharp (not served): PostSharp.Serialization serializer base and argument stores.
using System;

namespace PostSharp.Serialization
{
    public interface IArgumentsWriter
    {
        void SetValue(string name, object value);
    }

    public interface IArgumentsReader
    {
        T GetValue<T>(string name);
    }

    /// <summary>
    /// Unlike PostSharp, nothing in this stub calls these overrides to save or restore aspects.
    /// </summary>
    public abstract class ReferenceTypeSerializer
    {
        public abstract object CreateInstance(Type type, IArgumentsReader constructorArguments);

        public abstract void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments);

        public abstract void DeserializeFields(object obj, IArgumentsReader initializationArguments);
    }
}
