namespace Mirotix.Platform.Calibration
{
    /// <summary>
    /// The five standards of the six-port calibration. The values index the five-row arrays in
    /// SixPortUtilities.CalculateConstants, with 4 the reference the others are measured against.
    /// The names are also the file names of the recorded sweeps of a simulated instrument
    /// ("Short.xml" and so on), so renaming one breaks the simulation data.
    /// </summary>
    public enum FiveCalStandard
    {
        Short = 0,
        Open = 1,
        OffsetShort = 2,
        OffsetOpen = 3,
        Load = 4
    }
}
