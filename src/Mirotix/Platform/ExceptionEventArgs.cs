using System;

namespace Mirotix.Platform
{
    /// <summary>
    /// Carries the exception that ended an operation; null when it ended without one.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
