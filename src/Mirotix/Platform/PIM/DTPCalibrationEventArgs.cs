/*
 * Carries the number of a calibration sweep and, for a failure, its exception; Handled starts
 * false and any receiver can set it.
 */
using System;

namespace Mirotix.Platform.PIM
{
    public class DTPCalibrationEventArgs : EventArgs, IMessage
    {
        public DTPCalibrationEventArgs(int sweepNumber, Exception exception = null)
        {
            SweepNumber = sweepNumber;
            Exception = exception;
        }
        
        public int SweepNumber { get; private set; }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }
}
