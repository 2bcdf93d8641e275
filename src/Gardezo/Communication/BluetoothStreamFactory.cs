using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.Communication
{
    /// <summary>
    /// Supports discovery of and connection to Gardezo IVA for Bluetooth
    /// </summary>
    public class BluetoothStreamFactory : AbstractStreamFactory
    {
        public const string DEFAULT_NAME = "bt";

        /// <summary>
        /// Constructs StreamFactory for Bluetooth communication with a Gardezo unit
        /// </summary>
        public BluetoothStreamFactory(Guid serviceID, string name = DEFAULT_NAME, string deviceNameRegex = null) :
            base(name)
        {
            m_serviceID = serviceID;
            m_deviceNameRegex = deviceNameRegex;

            m_client = new BluetoothClient();
            // Each inquiry runs for five seconds; when it completes, OnDevicesDiscoveredComplete
            // starts the next one while Discovering is still set.
            m_client.InquiryLength = new TimeSpan(0, 0, 5);

            m_bluetooth = new BluetoothComponent(m_client);
            // Progress and completion both feed AddBluetoothDevice, so a device can be reported by
            // both handlers; the m_discovered check makes the second report a no-op.
            m_bluetooth.DiscoverDevicesProgress += OnDevicesDiscovered;
            m_bluetooth.DiscoverDevicesComplete += OnDevicesDiscoveredComplete;
        }

        /// <summary>
        /// Initiates search for Gardezo Bluetooth devices
        /// </summary>
        public override void StartDiscovery()
        {
            if (!Discovering)
            {
                Discovering = true;
                // StartDiscovery does not take m_lock, unlike the other state changes, so the
                // Discovering check and set here are not atomic against the handlers.
                StartInquiry();
            }
        }

        /// <summary>
        /// Stops discovery of Gardezo Bluetooth devices
        /// </summary>
        public override void StopDiscovery()
        {
            lock (m_lock)
            {
                Discovering = false;
                // ClearDiscovered raises an undiscovered event for every known device; it runs
                // under m_lock, so listeners must not call back into discovery on the same thread
                // expecting other locks.
                ClearDiscovered();
            }
        }

        /// <summary>
        /// Stops discovery of Gardezo Bluetooth devices
        /// </summary>
        public override void PauseDiscovery()
        {
            lock (m_lock)
            {
                // Unlike StopDiscovery, pausing keeps m_discovered, so devices found before the
                // pause are not reported again after ResumeDiscovery.
                Discovering = false;
            }
        }

        /// <summary>
        /// Resumes discovery of Gardezo Bluetooth devices
        /// </summary>
        public override void ResumeDiscovery()
        {
            lock (m_lock)
            {
                Discovering = true;
                StartInquiry();
            }
        }

        /// <summary>
        /// Clears device discoveries.
        /// </summary>
        public void ClearDiscovered()
        {
            // Callers hold m_lock; the dictionary must not change during the loop or enumeration
            // throws.
            foreach (KeyValuePair<string, string> entry in m_discovered)
            {
                FireDeviceUndiscovered(entry.Key, ConnectionType.Bluetooth, entry.Value);
            }
            m_discovered.Clear();
        }

        /// <summary>
        /// Creates a BluetoothStream instance for connection communication
        /// </summary>
        public override Mirotix.Platform.ProtoMan.Stream Create(ConnectionParameters parameters)
        {
            return new BluetoothStream(parameters);
        }

        /// <summary>
        /// Devices are keyed by their name, so two devices sharing a name count as one, and the
        /// first address seen is the one kept.
        /// </summary>
        private void AddBluetoothDevice(BluetoothDeviceInfo info)
        {
            string name = info.DeviceName;

            // Match filter to get specific device types.
            if (!string.IsNullOrEmpty(m_deviceNameRegex))
            {
                // A null or empty regex accepts every device.
                if (!Regex.IsMatch(name, m_deviceNameRegex))
                    return;
            }

            // Add new device.
            if (!m_discovered.ContainsKey(name))
            {
                // The descriptor is a semicolon-separated list of key=value pairs; the device name
                // is sent as SerialNumber, with Stream naming this factory so Create can be routed
                // back here.
                StringBuilder desc = new StringBuilder();
                desc.AppendFormat("Stream={0}", Name);
                desc.AppendFormat(";{0}={1}", "ServiceID", m_serviceID.ToString());
                desc.AppendFormat(";{0}={1}", "Address", info.DeviceAddress.ToString());
                desc.AppendFormat(";{0}={1}", "SerialNumber", info.DeviceName);

                string descriptor = desc.ToString();
                m_discovered[name] = descriptor;
                FireDeviceDiscovered(name, ConnectionType.Bluetooth, descriptor);
            }
        }

        private void OnDevicesDiscovered(object sender, DiscoverDevicesEventArgs e)
        {
            lock (m_lock)
            {
                // Events from an inquiry already in flight are dropped once discovery is paused or
                // stopped.
                if (!Discovering)
                    return;

                foreach (BluetoothDeviceInfo info in e.Devices)
                {
                    AddBluetoothDevice(info);
                }
            }
        }

        private void OnDevicesDiscoveredComplete(object sender, DiscoverDevicesEventArgs e)
        {
            lock (m_lock)
            {
                m_inquiryRunning = false;
                if (!Discovering)
                    return;

                foreach (BluetoothDeviceInfo info in e.Devices)
                {
                    AddBluetoothDevice(info);
                }

                // The next inquiry is started on another task, after this completion handler
                // returns, and it checks Discovering again under the lock so a stop that comes in
                // between still wins.
                Task.Factory.StartNew(() =>
                {
                    lock (m_lock)
                    {
                        if (Discovering)
                            StartInquiry();
                    }
                });
            }
        }

        /// <summary>
        /// Starts an inquiry unless one is still running. The flag is set once the start has
        /// returned, so a start that throws leaves a later one free to try again.
        /// </summary>
        private void StartInquiry()
        {
            if (!m_inquiryRunning)
            {
                m_bluetooth.DiscoverDevicesAsync(255, true, false, true, true, null);
                m_inquiryRunning = true;
            }
        }

        private Guid m_serviceID;

        private BluetoothClient m_client;
        private BluetoothComponent m_bluetooth;
        private string m_deviceNameRegex;
        private Dictionary<string, string> m_discovered = new Dictionary<string, string>();
        private object m_lock = new object();
        private bool m_inquiryRunning;
    }
}
