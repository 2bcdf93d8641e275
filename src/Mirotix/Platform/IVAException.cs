/*
 * An exception type that carries a message and, optionally, the exception that caused it.
 */
using System;

namespace Mirotix.Platform
{
    public class IVAException : Exception
    {
        public IVAException(string message)
            : base(message)
        {
        }

        public IVAException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
