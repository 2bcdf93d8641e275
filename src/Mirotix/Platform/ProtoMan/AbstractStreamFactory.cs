/*
 * Base class for stream factories: subclasses implement Create and may override the discovery
 * methods, which do nothing here. Subclasses report devices through the protected Fire methods,
 * each of which raises its matching event. Each Fire method copies the delegate to a local before
 * the null check, so a handler removed on another thread between the check and the call causes no
 * NullReferenceException.
 */
namespace Mirotix.Platform.ProtoMan
{
    public abstract class AbstractStreamFactory : IStreamFactory
    {
        public AbstractStreamFactory(string name)
        {
            Name = name;
            Paused = false;
        }

        public string Name { get; private set; }

        public virtual void StartDiscovery() {}

        public virtual void StopDiscovery() {}

        public virtual void PauseDiscovery() {}

        public virtual void ResumeDiscovery() {}

        /// <summary>
        /// By default reports that nothing was removed.
        /// </summary>
        public virtual bool RemoveDiscoveredDevice(string identifier) { return false; }

        /// <summary>
        /// Stays false unless a subclass sets it.
        /// </summary>
        public bool Discovering { get; protected set; }

        public bool Paused { get; protected set; }

        public abstract Stream Create(ConnectionParameters parameters);

        public event DeviceDiscoveredEventHandler DeviceDiscovered;
        public event DeviceDiscoveredEventHandler DeviceUndiscovered;
        public event RSSIChangedHandler RSSIChanged;

        protected void FireDeviceDiscovered(string identifier, ConnectionType type, string connectionString)
        {
            DeviceDiscoveredEventHandler handler = DeviceDiscovered;
            if (null != handler) { handler(this, identifier, type, connectionString); }
        }

        protected void FireDeviceUndiscovered(string identifier, ConnectionType type, string connectionString)
        {
            DeviceDiscoveredEventHandler handler = DeviceUndiscovered;
            if (null != handler) { handler(this, identifier, type, connectionString); }
        }

        protected void FireRSSIChanged(string identifier, int rssi)
        {
            RSSIChangedHandler handler = RSSIChanged;
            if (null != handler) { handler(this, identifier, rssi); }
        }
    }
}
