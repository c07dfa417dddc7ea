/*
 * Internal attribute holding one byte flag, set by its constructor and readonly afterwards. It
 * allows one use per delegate, method, class, struct or interface and is not inherited.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {

        public readonly byte Flag;

        public NullableContextAttribute(byte d)
        {
            Flag = d;
        }
    }
}
