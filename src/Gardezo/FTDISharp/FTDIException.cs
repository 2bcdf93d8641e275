using System;

namespace Gardezo.FTDISharp
{
    /// <summary>
    /// A failure talking to an FTDI USB device.
    /// </summary>
    public class FTDIException : Exception
    {
        public FTDIException(string message)
            : base(message)
        {
        }

        public FTDIException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
