/*
 * Writes log lines to the StreamWriter it was given, or to the debug output when it was given
 * none. One lock keeps lines from different threads from mixing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Mirotix.Platform
{
    /// <summary>
    /// Writes lines to a stream writer, or to the debug output when there is none.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly object m_lock = new object();

        public Logger(StreamWriter stream, bool autoFlush)
        {
            this.Stream = stream;
            if (stream != null)
            {
                // AutoFlush is set on the caller's writer itself, so the setting also applies to
                // any other code that writes through it.
                stream.AutoFlush = autoFlush;
            }
        }

        public StreamWriter Stream { get; private set; }

        public void Log(string format, params object[] args)
        {
            // A message is formatted only when args are given, so a message with braces and no
            // args is written unchanged. A bad format throws FormatException before the lock is
            // taken.
            string line = args != null && args.Length > 0 ? String.Format(format, args) : format;
            lock (this.m_lock)
            {
                if (this.Stream != null)
                {
                    this.Stream.WriteLine(line);
                }
                else
                {
                    Debug.WriteLine(line);
                }
            }
        }
    }
}
