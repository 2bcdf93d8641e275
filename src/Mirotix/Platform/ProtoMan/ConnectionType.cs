namespace Mirotix.Platform.ProtoMan
{
    /// <summary>
    /// How an instrument is reached. The names of USB and Bluetooth are also the names their
    /// stream factories are looked up by.
    /// </summary>
    public enum ConnectionType
    {
        USB = 0,
        Bluetooth = 1,
        Simulation = 2
    }
}
