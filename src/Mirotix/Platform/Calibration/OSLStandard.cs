namespace Mirotix.Platform.Calibration
{
    /// <summary>
    /// The three standards of the reference-plane (open, short, load) calibration.
    /// </summary>
    public enum OSLStandard
    {
        Open = 0,
        Short = 1,
        Load = 2
    }
}
