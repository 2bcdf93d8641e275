/*
 * Event data for a closed connection: a message and whether the close was an error, both fixed at
 * construction.
 */
using System;

namespace Mirotix.Platform.ProtoMan
{
    public class ClosedEventArgs : EventArgs
    {
        private string message;
        private bool error;

        public ClosedEventArgs(string message, bool error)
        {
            this.message = message;
            this.error = error;
        }

        public bool Error { get { return error; } }
        public string Message { get { return message; } }
    }

}
