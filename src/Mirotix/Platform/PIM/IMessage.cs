namespace Mirotix.Platform.PIM
{
    /// <summary>
    /// Marks the event arguments a PIM sweep or calibration reports (SweepEventArgs,
    /// DTPSweepEventArgs, DTPCalibrationEventArgs).
    /// </summary>
    public interface IMessage
    {
    }
}
