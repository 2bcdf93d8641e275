/*
 * An exception with a message and, optionally, an inner cause; it adds no members of its own.
 */
using System;

namespace Mirotix.Platform
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message)
            : base(message)
        {
        }

        public ConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
