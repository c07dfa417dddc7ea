using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared locally for the compiler's nullable metadata, because .NET Framework 4.8 does not
    /// ship this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property |
        AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {

        /// <summary>
        /// The nullable flags.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableAttribute"/> class.
        /// </summary>
        /// <param name="d">The flag</param>
        public NullableAttribute(byte d)
        {
            // The single-flag form applies one nullability state to the whole type.
            NullableFlags = new byte[] { d };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableAttribute"/> class.
        /// </summary>
        /// <param name="d">The flags</param>
        public NullableAttribute(byte[] d)
        {
            // The array is stored as passed, one flag for each type position.
            NullableFlags = d;
        }
    }
}
