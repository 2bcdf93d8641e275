using System;

namespace Mirotix.Platform
{
    /// <summary>
    /// Progress of an operation as a percentage from 0 to 100, with a message.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// current of target done; for example 1 of 4 is 25%.
        /// </summary>
        public ProgressEventArgs(double current, double target, string message)
        {
            this.Percentage = target != 0 ? current / target * 100.0 : 0.0;
            this.Message = message;
        }

        /// <summary>
        /// value's position from start to end; for example 150 from 100 to 300 is 25%.
        /// </summary>
        public ProgressEventArgs(double value, double start, double end, string message)
            : this(value - start, end - start, message)
        {
        }

        public ProgressEventArgs(double value, double start, double end)
            : this(value, start, end, String.Empty)
        {
        }

        public double Percentage { get; private set; }
        public string Message { get; private set; }
    }
}
