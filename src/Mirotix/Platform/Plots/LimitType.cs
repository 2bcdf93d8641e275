namespace Mirotix.Platform.Plots
{
    /// <summary>
    /// Kind of test a <see cref="Limit"/> applies. Names are persisted, keep them.
    /// </summary>
    public enum LimitType
    {
        Minimum,
        Maximum,
        Tolerance,
        Ripple,
        Point
    }
}
