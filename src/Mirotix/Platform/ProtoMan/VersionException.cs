/*
 * Exception carrying a byte version number; the one-argument constructor sets Version to 0.
 */
using System;

namespace Mirotix.Platform.ProtoMan
{
    public class VersionException : Exception
    {
        public VersionException(string message) : this(message, 0) { }

        public VersionException(string message, byte version) : base(message)
        {
            Version = version;
        }

        public byte Version { get; private set; }
    }
}
