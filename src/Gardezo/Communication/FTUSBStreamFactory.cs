using Gardezo.FTDISharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.Communication
{
    /// <summary>
    /// Supports discovery of and connection to Gardezo IVA for USB
    /// </summary>
    public class FTUSBStreamFactory : AbstractStreamFactory
    {
        /// <summary>
        /// Factory name used as the Stream value in descriptors it produces.
        /// </summary>
        public const string DEFAULT_NAME = "usb";

        /// <summary>
        /// Constructs StreamFactory for FTDI/USB communication with a Gardezo unit
        /// </summary>
        /// <param name="baudRate">Optional override of default baud rate for stream.  Firmware default Gardezo IVA uses 19200.  Using negative number does not specify override.</param>
        /// <param name="scanningPeriod_ms">Time between scanning for devices in milliseconds.  Use zero to disable continuous scanning.</param>
        public FTUSBStreamFactory(int vendorID, string name = DEFAULT_NAME, int baudRate = -1, int scanningPeriod_ms = 0) :
            base(name)
        {
            m_vendorID = vendorID;
            m_baudRate = baudRate;

            // Zero means a single scan per StartDiscovery call; a positive value repeats the scan
            // at that interval until discovery stops.
            if (scanningPeriod_ms < 0)
                throw new ArgumentException("Scanning period must be greater or equal to zero");

            m_period_ms = scanningPeriod_ms;
        }

        /// <summary>
        /// Searches for Gardezo USB devices in the background
        /// </summary>
        public override void StartDiscovery()
        {
            Discovering = true;
            // Each StartDiscovery starts its own background task; there is no guard against
            // several loops running at once, though m_lock serialises their scans.
            Task.Run(() =>
            {
                do
                {
                    lock (m_lock)
                    {
                        // Get all FTDI serial numbers of vendor.
                        try
                        {
                            // GetDeviceList is evaluated lazily and the result may be enumerated
                            // several times below; it is not materialised with ToList.
                            IEnumerable<string> serialNumbers = FTDIUtil.GetDeviceList(m_vendorID).Select(device => device.SerialNumber);

                            // Remove devices no longer plugged in.
                            List<string> removeList = null;
                            // Removals are collected first because a dictionary cannot be changed
                            // while its keys are being enumerated.
                            foreach (string serialNumber in m_discovered.Keys)
                            {
                                if (!serialNumbers.Contains(serialNumber))
                                {
                                    if (removeList == null)
                                        removeList = new List<string>();
                                    removeList.Add(serialNumber);
                                }
                            }
                            if (removeList != null)
                            {
                                foreach (string serialNumber in removeList)
                                {
                                    string descriptor = m_discovered[serialNumber];
                                    m_discovered.Remove(serialNumber);
                                    FireDeviceUndiscovered(serialNumber, ConnectionType.USB, descriptor);
                                }
                            }

                            // Add new devices.
                            foreach (string serialNumber in serialNumbers)
                            {
                                if (!m_discovered.ContainsKey(serialNumber))
                                {
                                    string descriptor = string.Format("Stream={0};SerialNumber={1}", Name, serialNumber);
                                    // A baud rate is added only when one was given, so the stream
                                    // otherwise falls back to its own 9600 default.
                                    if (m_baudRate > 0)
                                        descriptor += string.Format(";BaudRate={0}", m_baudRate);
                                    m_discovered[serialNumber] = descriptor;
                                    FireDeviceDiscovered(serialNumber, ConnectionType.USB, descriptor);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed scan is logged and the loop carries on, so a transient
                            // driver error does not end periodic discovery.
                            Console.WriteLine("[{0}] {1}", this.GetType().Name, ex);
                        }
                    }
                    // The sleep sits outside the lock so StopDiscovery can run during the wait;
                    // the loop then ends on its next check of Discovering.
                    Thread.Sleep(m_period_ms);
                } while (Discovering && m_period_ms > 0);
            });
        }

        /// <summary>
        /// Stops discovery of Gardezo USB devices
        /// </summary>
        public override void StopDiscovery()
        {
            lock (m_lock)
            {
                // Clearing under the same lock as the scan means a scan in progress finishes
                // before the devices are reported as undiscovered.
                Discovering = false;
                foreach (KeyValuePair<string, string> entry in m_discovered)
                {
                    FireDeviceUndiscovered(entry.Key, ConnectionType.USB, entry.Value);
                }
                m_discovered.Clear();
            }
        }

        /// <summary>
        /// Creates a FTUSBStream instance for connection communication
        /// </summary>
        public override Stream Create(ConnectionParameters parameters)
        {
            return new FTUSBStream(parameters);
        }

        private int m_vendorID;
        private int m_baudRate;
        private int m_period_ms;
        private Dictionary<string, string> m_discovered = new Dictionary<string, string>();
        private object m_lock = new object();
    }
}
