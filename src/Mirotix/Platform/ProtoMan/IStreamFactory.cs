namespace Mirotix.Platform.ProtoMan
{
    /// <summary>
    /// Reports a device found (or lost) by a factory's discovery, with the connection string that
    /// Create takes to reach it.
    /// </summary>
    public delegate void DeviceDiscoveredEventHandler(object sender, string identifier, ConnectionType type, string connectionString);

    public delegate void RSSIChangedHandler(object sender, string identifier, int rssi);

    /// <summary>
    /// Makes the streams of one transport and discovers the devices reachable over it. Factories
    /// are registered by Name, the "Stream" key of a connection string.
    /// </summary>
    public interface IStreamFactory
    {
        string Name { get; }

        void StartDiscovery();

        void StopDiscovery();

        void PauseDiscovery();

        void ResumeDiscovery();

        bool RemoveDiscoveredDevice(string identifier);

        Stream Create(ConnectionParameters parameters);

        event DeviceDiscoveredEventHandler DeviceDiscovered;

        event DeviceDiscoveredEventHandler DeviceUndiscovered;

        event RSSIChangedHandler RSSIChanged;
    }
}
