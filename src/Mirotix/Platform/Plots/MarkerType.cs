namespace Mirotix.Platform.Plots
{
    /// <summary>
    /// How a <see cref="Marker"/> finds its position. Names are persisted (repository, CSV), keep them.
    /// </summary>
    public enum MarkerType
    {
        Value,
        Max,
        Min,
        LocalMax,
        LocalMin,
        Absolute,
        Absent
    }
}
