/*
 * Declares an Exception subclass whose three constructors pass any message and inner exception
 * unchanged to the base Exception.
 */
using System;

namespace EvmeVia.Hardware
{
    public class EthMotorBoardException : Exception
    {
        public EthMotorBoardException() : base() { }
    
        public EthMotorBoardException(string message) : base(message) { }

        public EthMotorBoardException(string message, Exception inner) : base(message, inner) { }
    }
}
