/*
 * Keeps a concurrent dictionary of iVA devices reported by IVAManager, keyed by identifier, with
 * each device wrapped in a DeviceModel and announced through DeviceAdded and DeviceRemoved. The
 * constructor reads the embedded firmware file and parses its version. It then subscribes to
 * IVAManager's static events and starts discovery for the two simulation streams and USB.
 * Bluetooth scanning is started, paused and resumed separately through StartDiscovery and
 * StopDiscovery. Connect makes its attempts on a background task. OnConnected passes the device
 * through CheckFirmware, which either uploads the embedded firmware or lets the model be filled
 * and marked Connected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using GalaSoft.MvvmLight;
using IVAApp.Notifications;
using Gardezo.IVACommon;
using Gardezo.IVACore;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;

namespace IVAApp
{
    public class DeviceManager : ObservableObject
    {
        public const string EMBEDDED_SIMULATION_STREAM_NAME = "simulatedivaembedded";
        public const string FILE_SIMULATION_STREAM_NAME = "simulatedivafile";

        public event EventHandler<EventArgs<DeviceModel>> DeviceAdded;
        public event EventHandler<EventArgs<DeviceModel>> DeviceRemoved;

        NotificationManager m_notificationManager;

        string m_firmware;
        Version m_firmwareVersion;

        public const string IsScanningPropertyName = "IsScanning";
        /// <summary>
        /// Backing field for IsScanning; assigning it directly skips the PropertyChanged
        /// notification that the property setter raises.
        /// </summary>
        public bool m_isScanning = false;

        /// <summary>
        /// Chooses between StartDiscovery on the Bluetooth factory for the first successful scan
        /// and ResumeDiscovery for every later one.
        /// </summary>
        bool m_firstScan = true;

        public DeviceManager(NotificationManager notificationManager)
        {
            Devices = new ConcurrentDictionary<string, DeviceModel>();

            m_notificationManager = notificationManager;
            // The constructor needs at least one file under Firmware; with none, FirstOrDefault
            // gives null and the Split below throws.
            m_firmware = AppResources.EmbeddedResourceProvider.GetFiles("Firmware").FirstOrDefault();

            // The text after the first '-' is parsed, so a name such as "iva-2.0.0.hex" gives
            // "2.0.0.hex", which the regex reads as Version 2.0.0; a name without '-' makes the
            // index throw.
            m_firmwareVersion = ParseFirmwareVersion(m_firmware.Split('-')[1]);

            IVAManager.Created += OnCreated;
            IVAManager.Removed += OnRemoved;

            IVAManager.StateChanged += OnStateChanged;
            IVAManager.Connected += OnConnected;
            IVAManager.Disconnected += OnDisconnected;
            IVAManager.Error += OnError;

            IVAManager.ConnectionOptionAdded += OnConnectionOptionAdded;
            IVAManager.ConnectionOptionUpdated += OnConnectionOptionUpdated;
            IVAManager.ConnectionOptionRemoved += OnConnectionOptionRemoved;

            IVAManager.RSSIChanged += OnRSSIChanged;

            // Simulation and USB discovery run from construction on; Bluetooth is left to
            // StartDiscovery.
            IVAManager.StartDiscovery(EMBEDDED_SIMULATION_STREAM_NAME);
            IVAManager.StartDiscovery(FILE_SIMULATION_STREAM_NAME);
            IVAManager.StartDiscovery(ConnectionType.USB.ToString());
        }

        #region Properties

        /// <summary>
        /// List of devices found by device manager
        /// </summary>
        public ConcurrentDictionary<string, DeviceModel> Devices { get; private set; }

        /// <summary>
        /// List of connected devices
        /// </summary>
        public List<AbstractIVA> ConnectedDevices
        {
            // Builds a new list on each read, containing only the devices whose IVA reports
            // IsConnected at that moment.
            get { return Devices.Values.Where(d => d.IVA.IsConnected).Select(d => d.IVA).ToList(); }
        }

        /// <summary>
        /// Determines whether the manager is currently scanning for iVA devices
        /// </summary>
        public bool IsScanning
        {
            get { return m_isScanning; }
            // MvvmLight's Set stores the value and raises PropertyChanged only when it differs
            // from the current one.
            private set { Set(IsScanningPropertyName, ref m_isScanning, value); }
        }

        public Version FirmwareVersion { get { return m_firmwareVersion; } }

        #endregion

        public void StartDiscovery()
        {
            // A second call while scanning is already on does nothing.
            if (IsScanning) return;

            var streamFactory = IVAManager.GetStreamFactory(ConnectionType.Bluetooth.ToString());
            // A null factory means Bluetooth is unavailable; the alert is shown and both
            // IsScanning and m_firstScan stay as they were, so the next successful call still uses
            // StartDiscovery.
            if (streamFactory == null)
            {
                AppResources.Popupper
                    .Alert("ScanFailed", "Devices_BluetoothUnavailableGeneric", "Ok");
                return;
            }

            if (m_firstScan)
            {
                streamFactory.StartDiscovery();
            }
            else
            {
                streamFactory.ResumeDiscovery();
            }

            m_firstScan = false;

            IsScanning = true;
        }

        public void StopDiscovery()
        {
            if (IsScanning)
            {
                var streamFactory = IVAManager.GetStreamFactory(ConnectionType.Bluetooth.ToString());
                // Discovery is paused rather than stopped so that the next StartDiscovery can
                // resume it; the factory is expected to exist here because IsScanning only becomes
                // true after it was found.
                streamFactory.PauseDiscovery();
                IsScanning = false;

                // clear all RSSIs
                foreach (var kv in Devices)
                {
                    // RSSI values are nulled so that no reading from the paused scan stays on
                    // display.
                    kv.Value.RSSI = null;
                }
            }
        }

        public void Connect(string identifier)
        {
            // Scanning is paused before a user-initiated connect; the retry count of 0 means
            // exactly one attempt.
            StopDiscovery();

            Connect(identifier, 0);
        }

        /// <summary>
        /// retryCount counts extra attempts, so up to retryCount + 1 attempts are made; with 2
        /// there are attempts 1, 2 and 3, each after the first preceded by a 2 s sleep.
        /// </summary>
        private void Connect(string identifier, int retryCount)
        {
            Log("Connecting to {0} with {1} retries", identifier, retryCount);

            DeviceModel device;
            if (!Devices.TryGetValue(identifier, out device))
            {
                // Throws on the caller's thread, before the state changes or any task is started.
                throw new ArgumentException("Unknown device with identifier " + identifier);
            }
            // The state is set before the task starts so that the model shows Connecting
            // immediately.
            device.State = DeviceState.Connecting;

            Task.Run(
                () =>
                {
                    int attempt = 0;
                    Exception exception = null;
                    while (attempt <= retryCount)
                    {
                        attempt++;

                        if (attempt > 1)
                        {
                            Thread.Sleep(2000);
                        }

                        try
                        {
                            Log("Connecting to {0} using {1}. Attempt {2}. {3} retries allowed.", 
                                device.IVA.Identifier, device.IVA.ConnType, attempt, retryCount);
                            device.IVA.Connect();

                            Log("Connected to {0}. State: {1}", device.IVA.Identifier, device.IVA.State);
                            // A successful attempt returns at once, which skips the failure
                            // notification below.
                            return;
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                        }
                    }

                    // Reached only after every attempt threw; the last exception is kept for the
                    // notification details.
                    if (attempt > retryCount)
                    {
                        Log("Exceeded maximum number of reconnection attempts");

                        device.State = DeviceState.Disconnected;
                        var title = "Error_IVAConnectionFailure"; // "«Failed to connect to iVA device.",
                        // A retry count above zero comes from the reconnect path in
                        // OnDisconnected, so that case gets the message about exceeded
                        // reconnection attempts.
                        var message = retryCount > 0 ? "Error_ExceededMaximumNumberOfReconnectionAttempts" : "Error_IVAConnectionFailure";
                        var details = exception != null ? exception.ToString() : "";
                        m_notificationManager.AddNotification(new Notification(NotificationType.Error, title, message, details));
                    }
                });
        }

        public void DisconnectAll()
        {
            foreach (var kvp in Devices)
            {
                // Relies on the numeric order of DeviceState: every value from Connecting upward
                // is treated as active and is disconnected.
                if (kvp.Value.State >= DeviceState.Connecting)
                {
                    Disconnect(kvp.Key);
                }
            }
        }

        /// <summary>
        /// Unlike Connect, an unknown identifier is only logged, not thrown.
        /// </summary>
        public void Disconnect(string identifier, bool turnOff = false)
        {
            Log("Disconnecting from {0}", identifier);

            DeviceModel device;
            if (!Devices.TryGetValue(identifier, out device))
            {
                Log("Unknown device with identifier " + identifier);
                return;
            }
            // Only Disconnecting is set here; the model is moved to Disconnected by
            // OnDisconnected.
            device.State = DeviceState.Disconnecting;

            Task.Run(() =>
            {
                device.IVA.Disconnect(turnOff);

                // After a turn-off the connection type is left untouched.
                if (!turnOff)
                {
                    // reconnect to supported connection type if available - but only if turnOff is false as we are not disconnected after turnOff.
                    var connTypes = device.IVA.ConnectionOptions;
                    if (connTypes.Any())
                    {
                        // Falls back to the first entry in ConnectionOptions after an ordinary
                        // disconnect.
                        device.IVA.ConnType = connTypes.First();
                    }
                }
            });
        }

        /// <summary>
        /// Gets current firmware on device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public Version GetFirmwareVersion(AbstractIVA device)
        {
            // Throws FormatException when SoftwareVersion does not hold exactly one three-part
            // number.
            return ParseFirmwareVersion(device.FirmwareVersionInfo.SoftwareVersion);
        }

        #region Private - Event Handlers

        void OnCreated(AbstractIVA device)
        {
            var model = new DeviceModel(device);
            // The indexer replaces any model already stored under the same identifier, and
            // DeviceAdded is raised again in that case.
            Devices[model.Identifier] = model;
            FireDeviceAdded(new EventArgs<DeviceModel>(model));
        }

        void OnRemoved(AbstractIVA device)
        {
            DeviceModel model;
            // DeviceRemoved is raised only when the identifier was actually present.
            if (Devices.TryRemove(device.Identifier, out model))
            {
                FireDeviceRemoved(new EventArgs<DeviceModel>(model));
            }
        }

        void OnConnectionOptionAdded(AbstractIVA device, ConnectionType type)
        {
            // USB becomes the active type only for a disconnected device; a connected device keeps
            // its current link.
            if (type == ConnectionType.USB && device.State == IVAState.Disconnected)
            {
                device.ConnType = ConnectionType.USB;
            }
        }

        void OnConnectionOptionUpdated(AbstractIVA device, ConnectionType type)
        {
            System.Console.WriteLine("[DeviceManager.cs] - OnConnectionOptionUpdated() {0} {1}", device.Identifier, type);
        }

        void OnConnectionOptionRemoved(AbstractIVA device, ConnectionType type)
        {
            var connTypes = device.ConnectionOptions;
            // With no connection option left, the device is disconnected and removed from
            // IVAManager.
            if (connTypes.Count == 0)
            {
                device.Disconnect(turnOff: false);
                IVAManager.Remove(device);
                return;
            }
            
            // Removing an inactive option leaves the current type as it is.
            if (device.ConnType == type)
            {
                // switch to the oldest connection option
                device.ConnType = connTypes.First();
            }
        }

        void OnStateChanged(AbstractIVA device, IVAState from, IVAState to)
        {
            switch (to)
            {
                case IVAState.Disconnecting:
                    // The indexer throws KeyNotFoundException if the device was never added
                    // through OnCreated.
                    Devices[device.Identifier].State = DeviceState.Disconnecting;
                    break;
                case IVAState.VersionMismatch:
                    // Passing true makes CheckFirmware act even when the device firmware is equal
                    // to or newer than the embedded one.
                    CheckFirmware(device, true);
                    break;
            }
        }

        void OnConnected(AbstractIVA device)
        {
            // A NotConfigured device is disconnected without any firmware check or model update.
            if (device.State == IVAState.NotConfigured)
            {
                // This can happen when the iVA firmware is erased
                Disconnect(device.Identifier);
            }
            else
            {
                // When CheckFirmware returns true, an upload or a disconnect is under way, so the
                // model keeps its previous state.
                if (CheckFirmware(device, false))
                {
                    // need to upload new firmware
                    return;
                }

                var model = Devices[device.Identifier];
                model.Model = device.ModelNumber;
                model.Build = device.BuildStandard;
                model.FirmwareVersion = device.FirmwareVersionInfo.SoftwareVersion;
                model.CalibrationDate = device.Calibration.Factory.CalDate;
                model.State = DeviceState.Connected;

                // Reset transometers, just in case iVA was reconnected without app disconnecting first
                AbstractTransometer.Synced = false;
            }            
        }

        /// <summary>
        /// Checks firmware version, and uploads new firmware if necessary
        /// </summary>
        /// <param name="device"></param>
        /// <param name="versionMismatch"></param>
        /// <returns>true if the firmware check took over the connection</returns>
        bool CheckFirmware(AbstractIVA device, bool versionMismatch)
        {
            // if new firmware, update and reconnect - otherwise update state and cal data
            var version = ParseFirmwareVersion(device.FirmwareVersionInfo.SoftwareVersion);

            // upload app firmware if dev version is older, or on version mismatch with a newer dev version
            if (!(version < m_firmwareVersion))
            {
                // A device at or above the embedded version with no mismatch keeps its firmware;
                // with app 2.0.0 and device 2.0.0 or 2.0.1, this returns false.
                if (!versionMismatch)
                {
                    return false;
                }

                // A mismatch between equal versions cannot be fixed by uploading the same
                // firmware, so the device is disconnected instead.
                if (version == m_firmwareVersion)
                {
                    Log("Version mismatch on same version {0} vs {1}", version, m_firmwareVersion);
                    m_notificationManager.AddNotification(new Notification(NotificationType.Error, "Error_IVAConnectionFailure", "Unable to resolve version mismatch.", null));
                    Disconnect(device.Identifier);
                    return true;
                }

                // A mismatch with newer device firmware, for example 2.0.1 against app 2.0.0, adds
                // this hint and then still uploads the app's own firmware.
                var notification = new Notification(NotificationType.Message, "Notification_AppUpdateRecommended", "Notification_iVAFirmwareDowngradeAppUpdateHint", null);
                notification.SummaryParameters = new string[] { device.Identifier };
                AppResources.NotificationManager.AddNotification(notification);
            }

            // Reached for older device firmware (for example 1.9.9 against 2.0.0) or for a newer
            // device with a mismatch; the cast below requires the device to be an IVA.
            var stream = AppResources.EmbeddedResourceProvider
                 .GetStream(m_firmware, FileMode.Open, FileAccess.Read);
            ((IVA)device).FirmwareUpload(stream, true, false);
            return true;
        }

        /// <summary>
        /// Returns 3 elements version according to our standard format (but fails if using revision instead of patch)
        /// i.e. 1.9.9.2 => "(1.9.9).2", 2.0.0.27048 => "(2.0.0).27048"
        /// </summary>
        /// <param name="version">Version to parse</param>
        /// <returns></returns>
        Version ParseFirmwareVersion(string version)
        {
            var matches = Regex.Matches(version, @"(\d+)[\._](\d+)[\._](\d+)");
            // A string with no triple or with two separate triples throws; the pattern always has
            // four groups once it matches.
            if (matches.Count != 1 || matches[0].Groups.Count != 4)
            {
                throw new FormatException();
            }
            var groups = matches[0].Groups;
            // Each part must fit in an int, or Convert.ToInt32 throws OverflowException.
            return new Version(Convert.ToInt32(groups[1].Value), Convert.ToInt32(groups[2].Value), Convert.ToInt32(groups[3].Value));
        }

        void OnDisconnected(AbstractIVA device, ExceptionEventArgs args)
        {
            // The indexer throws if the identifier is not in Devices.
            Devices[device.Identifier].State = DeviceState.Disconnected;
            // Only exception-caused Bluetooth drops are retried, with retry count 2 (up to three
            // attempts); unlike the public Connect, this does not pause scanning.
            if (args.Exception != null && device.ConnType == ConnectionType.Bluetooth)
            {
                // if disconnection occurs because of exception, retry on BT (only).
                Connect(device.Identifier, 2);
            }
        }

        void OnError(AbstractIVA device, ExceptionEventArgs e)
        {
            if (device.State == IVAState.UploadingFirmware)
            {
                // Interrupted while downloading or uploading firmware - disconnect to avoid leaving iVA in locked state
                Disconnect(device.Identifier);
            }

            // Create popup AND pop down devices window
            m_notificationManager.AddSystemExceptonNotification(e.Exception, false);
        }

        private void OnRSSIChanged(string identifier, int rssi)
        {
            DeviceModel device;
            // RSSI updates for identifiers not in Devices are ignored.
            if (Devices.TryGetValue(identifier, out device))
            {
                device.RSSI = rssi;
            }
        }

        #endregion

        #region Private Methods

        private void FireDeviceAdded(EventArgs<DeviceModel> args)
        {
            // Copying the delegate to a local first means a subscriber that leaves between the
            // null check and the call cannot cause a null invocation.
            var handler = DeviceAdded;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void FireDeviceRemoved(EventArgs<DeviceModel> args)
        {
            var handler = DeviceRemoved;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void Log(string format, params object[] arg)
        {
            // The prefix is joined to the format before formatting, so placeholders in format
            // still refer to arg.
            System.Console.WriteLine("[DeviceManager] " + format, arg);
        }

        #endregion
    }
}
