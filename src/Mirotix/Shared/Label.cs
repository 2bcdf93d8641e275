namespace Mirotix.Shared
{
    /// <summary>
    /// Keys of the display labels a report item generates (see AbstractItem.GenerateLabels).
    /// </summary>
    public enum Label
    {
        Time,
        Location,
        Comment,
        Devices,
        ToneFrequencies,
        PowerSetpoints,
        Band,
        ReceiveFrequency,
        Product,
        NumberOfPoints,
        Step,
        Distance,
        VelocityFactor,
        Window,
        CableLoss,
        Limits,
        Peak
    }
}
