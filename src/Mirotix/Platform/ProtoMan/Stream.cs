using System;

namespace Mirotix.Platform.ProtoMan
{
    /// <summary>
    /// Byte transport under a ProtoMan link (USB, Bluetooth or in-process). Read never blocks for
    /// data that has not arrived: it returns what is waiting, and DataReceived tells the reader when
    /// more comes in.
    /// </summary>
    public abstract class Stream
    {
        /// <summary>
        /// Raised when bytes arrive; the handler then calls Read.
        /// </summary>
        public event EventHandler DataReceived;

        public event EventHandler Closed;

        /// <summary>
        /// Names this end in log lines, e.g. "Server" or "Client".
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Where Log writes; null writes nothing.
        /// </summary>
        public Logger Logger { get; set; }

        /// <summary>
        /// Waits for the other end to connect (server side).
        /// </summary>
        public abstract void Accept();

        /// <summary>
        /// Connects to the other end (client side).
        /// </summary>
        public abstract void Open();

        public abstract bool IsOpen();

        public abstract void Close();

        /// <summary>
        /// Copies up to count waiting bytes into buffer at offset and returns how many were copied.
        /// </summary>
        public abstract int Read(byte[] buffer, int offset, int count);

        public abstract void Write(byte[] buffer, int offset, int count);

        protected virtual void OnDataReceived(EventArgs e)
        {
            EventHandler handler = this.DataReceived;
            if (handler != null) { handler(this, e); }
        }

        protected virtual void OnClosed(EventArgs e)
        {
            EventHandler handler = this.Closed;
            if (handler != null) { handler(this, e); }
        }

        protected void Log(string format, params object[] args)
        {
            Logger logger = this.Logger;
            if (logger != null)
            {
                logger.Log((this.Tag ?? GetType().Name) + ":" + format, args);
            }
        }
    }
}
