/*
 * Tracks discovered IVAs in one dictionary keyed by device identifier and relays their events
 * through static events. AddStreamFactory registers a factory with ProtoManFactory and subscribes
 * to its discovery and RSSI events. Discovery reports go to OnDiscoveredChanged, which checks the
 * identifier, creates an IVA or SimulatedIVA the first time it is seen, wires the device's events
 * to the handlers here and raises Created. Each device event is written to the console and passed
 * on to the matching static event. Remove undoes the wiring and raises Removed. A disconnect also
 * starts a background task that rebuilds drift compensation over the devices still connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gardezo.IVACommon;
using Gardezo.IVACore.ProtoMan;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;
using System.Text.RegularExpressions;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Provides management of the IVAs that can be discovered.
    /// 
    /// After discovery is started via <see cref="StartDiscovery"/>, events <see cref="IVAManager.Created"/>, <see cref="IVAManager.Connected"/>,
    /// <see cref="IVAManager.Disconnected"/>, <see cref="IVAManager.Removed"/>, <see cref="IVAManager.ConnectionOptionAdded"/>,
    /// <see cref="IVAManager.ConnectionOptionUpdated"/>, <see cref="IVAManager.ConnectionOptionRemoved"/>, <see cref="IVAManager.ConnectionTypeChanged"/> and
    /// <see cref="IVAManager.Error"/> are raised appropriately during the functional lifetime of an IVA
    /// </summary>
    public static class IVAManager
    {
        /// <summary>
        /// IVAs created
        /// </summary>
        public static event IVAEventHandler Created;

        /// <summary>
        /// IVAs connected
        /// </summary>
        public static event IVAEventHandler Connected;

        /// <summary>
        /// IVAs removed
        /// </summary>
        public static event IVAEventHandler Removed;

        /// <summary>
        /// IVA State changed
        /// </summary>
        public static event IVAStateChangedHandler StateChanged;

        /// <summary>
        /// IVAs disconnected
        /// </summary>
        public static event IVAExceptionHandler Disconnected;

        /// <summary>
        /// IVA error
        /// </summary>
        public static event IVAExceptionHandler Error;

        /// <summary>
        /// IVA connection option added
        /// </summary>
        public static event ConectionOptionChangedEventHandler ConnectionOptionAdded;

        /// <summary>
        /// IVA connection option updated
        /// </summary>
        public static event ConectionOptionChangedEventHandler ConnectionOptionUpdated;

        /// <summary>
        /// IVA connection option removed
        /// </summary>
        public static event ConectionOptionChangedEventHandler ConnectionOptionRemoved;

        /// <summary>
        /// IVA connection type changed
        /// </summary>
        public static event ConectionOptionChangedEventHandler ConnectionTypeChanged;

        /// <summary>
        /// IVA RSSI changed
        /// </summary>
        public static event RSSIEventHandler RSSIChanged;

        /// <summary>
        /// IVA status update
        /// </summary>
        public static event StatusUpdateHandler StatusUpdate;

        /// <summary>
        /// Unhandled exceptions on a separate thread
        /// </summary>
        public static event UnhandledExceptionEventHandler UnhandledException;

        /// <summary>
        /// Collection of all created IVA
        /// </summary>
        public static List<AbstractIVA> Devices
        {
            get
            {
                // Every access to m_devices in this class takes this lock, because discovery
                // callbacks can add devices on another thread. The getter returns a new list, so
                // callers can enumerate it or change it without holding the lock and without
                // affecting the dictionary.
                lock (m_devices)
                {
                    return new List<AbstractIVA>(m_devices.Values);
                }
            }
        }

        #region Public Methods

        /// <summary>
        /// Associates StreamFactory with the factory manager
        /// </summary>
        /// <param name="factory"></param>
        public static void AddStreamFactory(IStreamFactory factory)
        {
            // The factory is registered first so that it appears in
            // ProtoManFactory.StreamFactories, which the Start, Stop and Pause discovery methods
            // iterate. Each call adds another set of handlers to the factory's events.
            Gardezo.IVACore.ProtoMan.ProtoManFactory.AddStreamFactory(factory);

            factory.DeviceDiscovered += OnDeviceDiscovered;
            factory.DeviceUndiscovered += OnDeviceUndiscovered;
            factory.RSSIChanged += OnRSSIChanged;
        }

        public static IStreamFactory GetStreamFactory(string name)
        {
            // The lookup by name is done entirely by ProtoManFactory; this method only forwards
            // the call.
            return ProtoManFactory.GetStreamFactory(name);
        }

        /// <summary>
        /// Enables Discovery of devices of given stream type
        /// </summary>
        /// <param name="stream">Type of Stream</param>
        public static void StartDiscovery(string stream = null)
        {
            foreach (IStreamFactory factroy in ProtoManFactory.StreamFactories)
            {
                // A null stream selects every registered factory. Otherwise only factories whose
                // Name equals the string exactly are affected, so a name that matches none does
                // nothing.
                if(stream == null || factroy.Name == stream)
                    factroy.StartDiscovery();
            }
        }

        /// <summary>
        /// Stops Discovery of devices of given stream type
        /// </summary>
        /// <param name="stream">Type of Stream</param>
        public static void StopDiscovery(string stream = null)
        {
            foreach (IStreamFactory factroy in ProtoManFactory.StreamFactories)
            {
                if (stream == null || factroy.Name == stream)
                    factroy.StopDiscovery();
            }
        }

        /// <summary>
        /// Temporarily Stop Discovery
        /// </summary>
        public static void PauseDiscovery(string stream = null)
        {
            foreach (IStreamFactory factroy in ProtoManFactory.StreamFactories)
            {
                if (stream == null || factroy.Name == stream)
                    factroy.PauseDiscovery();
            }
        }

        /// <summary>
        /// Removes the device from the list of devices discovered over Bluetooth
        /// </summary>
        /// <param name="identifier">Identifier of the device</param>
        public static bool StartDeviceUpdate(string identifier)
        {
            foreach (IStreamFactory factroy in ProtoManFactory.StreamFactories)
            {
                // ConnectionType.Bluetooth.ToString() yields the enum member name, so only a
                // factory registered under that exact Name is used. The result of the first such
                // factory is returned. If no factory matches, the loop ends and the method returns
                // false.
                if (factroy.Name == ConnectionType.Bluetooth.ToString())
                    return factroy.RemoveDiscoveredDevice(identifier);
            }
            return false;
        }

        /// <summary>
        /// Removes IVA from discovered list and raises <see cref="IVAManager.Removed"/> event
        /// </summary>
        /// <param name="device">Device to remove</param>
        public static void Remove(AbstractIVA device)
        {
            // Handlers are detached only after Disconnect returns. Any events the device raises
            // while disconnecting therefore still reach the handlers in this class.
            device.Disconnect(false);

            lock (m_devices)
            {
                // Dictionary.Remove returns false for a key it does not hold, so removing a device
                // that is not in the dictionary does not throw here. Removed is still raised below
                // in that case.
                m_devices.Remove(device.Identifier);
            }

            // These unsubscriptions mirror the nine subscriptions made in OnDiscoveredChanged.
            // Once they run, this device's events no longer reach the static events of the
            // manager.
            device.StateChanged -= OnStateChanged;
            device.Connected -= OnConnected;
            device.Disconnected -= OnDisconnected;
            device.Error -= OnError;
            device.ConnectionOptionAdded -= OnConnectionOptionAdded;
            device.ConnectionOptionUpdated -= OnConnectionOptionUpdated;
            device.ConnectionOptionRemoved -= OnConnectionOptionRemoved;
            device.ConnectionTypeChanged -= OnConnectionTypeChanged;
            device.StatusUpdate -= OnStatusUpdate;

            FireRemoved(device);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Shared by the discovered and undiscovered callbacks. The whole body runs under the
        /// m_devices lock, including raising Created, so Created handlers run while the lock is
        /// held. The lock is re-entrant, so a handler that reads Devices on the same thread
        /// proceeds, while other threads wait until the handler returns.
        /// </summary>
        private static void OnDiscoveredChanged(string identifier, ConnectionType type, string connectionString, bool discovered)
        {
            lock (m_devices)
            {
                // Validate the iDeviceName
                if (type != ConnectionType.Simulation && !Regex.IsMatch(identifier, GARDEZO_IVA_DEVICE_NAME_REGEX))
                {
                    // Simulation identifiers skip the pattern check. For other types, an
                    // identifier such as "AB0123456789" (two capitals followed by ten digits)
                    // passes, while "ab0123456789" or "AB123" reaches this line and is dropped
                    // without a device being created.
                    Log("Invalid device identifier '{0}'. Ignoring.", identifier);
                    return;
                }

                ConnectionInfo connString = new ConnectionInfo(type, connectionString);
                AbstractIVA iva;

                // A known device only has its connection option updated, whether it was discovered
                // or undiscovered. Nothing in this method removes it from the dictionary; only
                // Remove does that. An undiscovered report for an unknown identifier matches
                // neither branch and is ignored.
                if (m_devices.TryGetValue(identifier, out iva))
                {
                    iva.UpdateConnectionOption(connString, discovered);
                }
                else if (discovered)
                {
                    // The device class is chosen from the connection type of the first report for
                    // this identifier. Later reports only update its connection options.
                    if (connString.Type == ConnectionType.Simulation) iva = new SimulatedIVA(identifier, connString);
                    else iva = new IVA(identifier, connString);

                    m_devices[identifier] = iva;

                    // Handlers are attached before the first UpdateConnectionOption call below.
                    // Any connection option events that call raises therefore already reach this
                    // manager.
                    iva.Connected += OnConnected;
                    iva.Disconnected += OnDisconnected;
                    iva.Error += OnError;
                    iva.StateChanged += OnStateChanged;
                    iva.ConnectionOptionAdded += OnConnectionOptionAdded;
                    iva.ConnectionOptionUpdated += OnConnectionOptionUpdated;
                    iva.ConnectionOptionRemoved += OnConnectionOptionRemoved;
                    iva.ConnectionTypeChanged += OnConnectionTypeChanged;
                    iva.StatusUpdate += OnStatusUpdate;

                    iva.UpdateConnectionOption(connString, discovered);

                    // Created is raised after the device is stored and has its first connection
                    // option, so a Created handler can find it in Devices.
                    FireCreated(iva);
                }
            }
        }

        #endregion

        #region Device event handlers

        private static void OnConnected(object sender, EventArgs e)
        {
            AbstractIVA iva = sender as AbstractIVA;

            Log("{0} connected", iva.Identifier);

            if (Connected != null)
            {
                Connected(iva);
            }
        }

        private static void OnDisconnected(object sender, ExceptionEventArgs args)
        {
            AbstractIVA iva = sender as AbstractIVA;

            Log("{0} disconnected", iva.Identifier);

            if (Disconnected != null)
            {
                Disconnected(iva, args);
            }

            // Drift compensation is rebuilt on a separate task, so the device's disconnect path
            // does not wait on it. Any active compensation is switched off first. It is then
            // re-enabled only if at least two devices still report IsConnected. For example, with
            // three devices connected and one disconnecting, two remain and compensation restarts
            // over those two. With two connected and one disconnecting, only one remains, so
            // compensation stays off.
            Task.Run(async () =>
            {
                if (AbstractTransometer.DriftCompensating)
                {
                    await AbstractTransometer.SetDriftCompensation(false, null, false);
                }

                // Devices returns a snapshot, so the lock is held only while copying and not while
                // IsConnected is queried.
                List<AbstractIVA> connectedIvas = Devices.Where(device => device.IsConnected).ToList();

                if (connectedIvas.Count >= 2)
                {
                    await AbstractTransometer.SetDriftCompensation(true, connectedIvas, false);
                }
            });
        }

        private static void OnError(object sender, ExceptionEventArgs args)
        {
            AbstractIVA iva = sender as AbstractIVA;

            Log("{0} error", iva.Identifier);

            if (Error != null)
            {
                Error(iva, args);
            }
        }

        private static void OnStateChanged(object sender, IVAState from, IVAState to)
        {
            AbstractIVA iva = sender as AbstractIVA;

            Log("{0} state changed from {1} to {2}", iva.Identifier, from, to);

            if (StateChanged != null)
            {
                StateChanged(iva, from, to);
            }
        }

        private static void OnDeviceDiscovered(object sender, string identifier, ConnectionType type, string connectionString)
        {
            Log("{0} discovered. Type: {1}", identifier, type);

            OnDiscoveredChanged(identifier, type, connectionString, true);
        }

        private static void OnDeviceUndiscovered(object sender, string identifier, ConnectionType type, string connectionString)
        {
            Log("{0} undiscovered. Type: {1}", identifier, type);

            OnDiscoveredChanged(identifier, type, connectionString, false);
        }

        private static void OnRSSIChanged(object sender, string identifer, int rssi)
        {
            // The delegate is copied to a local first. If the last subscriber is removed on
            // another thread between the null check and the call, the copy is still not null.
            RSSIEventHandler handler = RSSIChanged;

            if (handler != null)
                handler(identifer, rssi);
        }

        private static void OnConnectionOptionAdded(AbstractIVA device, ConnectionType type)
        {
            Log("{0} connection option added: {1}", device.Identifier, type);

            ConectionOptionChangedEventHandler handler = ConnectionOptionAdded;

            if (handler != null)
                handler(device, type);
        }

        private static void OnConnectionOptionUpdated(AbstractIVA device, ConnectionType type)
        {
            Log("{0} connection option updated: {1}", device.Identifier, type);

            ConectionOptionChangedEventHandler handler = ConnectionOptionUpdated;

            if (handler != null)
                handler(device, type);
        }

        private static void OnConnectionOptionRemoved(AbstractIVA device, ConnectionType type)
        {
            Log("{0} connection option removed: {1}", device.Identifier, type);

            ConectionOptionChangedEventHandler handler = ConnectionOptionRemoved;

            if (handler != null)
                handler(device, type);
        }

        private static void OnConnectionTypeChanged(AbstractIVA device, ConnectionType type)
        {
            Log("{0} connection type changed: {1}", device.Identifier, type);

            ConectionOptionChangedEventHandler handler = ConnectionTypeChanged;

            if (handler != null)
                handler(device, type);
        }

        private static void OnStatusUpdate(AbstractIVA device, string description, int progress)
        {
            StatusUpdateHandler handler = StatusUpdate;

            if (handler != null)
                handler(device, description, progress);
        }

        /// <summary>
        /// The IsTerminating flag is set to false, so subscribers receive the device exception as a
        /// non-fatal unhandled exception. The original sender is passed through unchanged.
        /// </summary>
        private static void OnUnhandledException(object sender, ExceptionEventArgs ea)
        {
            UnhandledExceptionEventHandler handler = UnhandledException;

            if (handler != null)
                handler(sender, new UnhandledExceptionEventArgs(ea.Exception, false));
        }

        #endregion

        #region IVAManager event handlers

        private static void FireCreated(AbstractIVA device)
        {
            // ConnType is included in the log line, so the connection type a device was created
            // with appears alongside its identifier.
            Log("{0} created: {1}", device.Identifier, device.ConnType);

            if (Created != null)
            {
                Created(device);
            }
        }

        private static void FireRemoved(AbstractIVA device)
        {
            Log("{0} removed", device.Identifier);

            if (Removed != null)
            {
                Removed(device);
            }
        }

        #endregion

        #region Logging

        private static void Log(string format, params object[] arg)
        {
            // The prefix is joined to the format string before Console.WriteLine substitutes the
            // arguments. Placeholders such as {0} in format still refer to arg.
            System.Console.WriteLine("[IVAManager] " + format, arg);
        }

        #endregion

        #region Check for Gardezo IVA UUID and PID

        /// <summary>
        /// Defines VID for IVA USB devices
        /// </summary>
        public const int GARDEZO_IVA_VID = 0x2159;

        /// <summary>
        /// Defines PID for IVA USB devices
        /// </summary>
        public const int GARDEZO_IVA_PID = 0x0005;

        /// <summary>
        /// Used by the IVA to identify itself via USB
        /// </summary>
        public const int GARDEZO_IVA_VENDOR_DEV_ID = 0x21590005;

        /// <summary>
        /// Defines USB comms baud rate the IVA should be programmed with
        /// </summary>
        public const int GARDEZO_IVA_USB_BAUD_RATE = 1093750;

        /// <summary>
        /// Defines IAP protocol service name for IVA Bluetooth (MFI)
        /// </summary>
        public const string GARDEZO_IVA_IAP_PROTOCOL = "com.gardezo.iva";

        /// <summary>
        /// Defines the unique service identifier for the IVA
        /// </summary>
        public static readonly Guid GARDEZO_IVA_SERVICE = new Guid("{92CA66E6-EF5A-4F46-8837-DC42C7FDBAC9}");

        /// <summary>
        /// Defines the regular expression used to identified the IVA's device name
        /// </summary>
        public const string GARDEZO_IVA_DEVICE_NAME_REGEX = "^[A-Z][A-Z]\\d{10}$";

        #endregion

        /// <summary>
        /// Maps each device identifier to its single AbstractIVA. The same object also serves as
        /// the lock for every read and write in this class.
        /// </summary>
        private static Dictionary<string, AbstractIVA> m_devices = new Dictionary<string, AbstractIVA>();

        private const double XML_VERSION = 1.0;

        #region IVAManager delegate

        /// <summary>
        /// One delegate type is shared by the four connection option and connection type events.
        /// Each is raised with the device and the ConnectionType that changed.
        /// </summary>
        public delegate void ConectionOptionChangedEventHandler(AbstractIVA iva, ConnectionType type);
        public delegate void IVAEventHandler(AbstractIVA iva);
        public delegate void IVAStateChangedHandler(AbstractIVA iva, IVAState from, IVAState to);
        public delegate void IVAExceptionHandler(AbstractIVA iva, ExceptionEventArgs args);
        public delegate void RSSIEventHandler(string identifier, int rssi);
        public delegate void StatusUpdateHandler(AbstractIVA sender, string description, int progress);

        #endregion
    }
}
