namespace Mirotix.Platform.Units
{
    /// <summary>
    /// Page orientation of a report.
    /// </summary>
    public enum Orientation
    {
        Portrait,
        Landscape
    }
}
