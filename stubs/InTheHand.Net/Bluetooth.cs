// Stands in for the 32feet.NET Bluetooth library (InTheHand.Net.Bluetooth), which can't be had
// here: discovery, pairing and security members BluetoothStream and BluetoothStreamFactory call.
// There is no Bluetooth radio, so an inquiry runs its full length and finds no device, and no
// pairing request ever arrives.
using System;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public class DiscoverDevicesEventArgs : EventArgs
    {
        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            this.Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; }
    }

    /// <summary>
    /// Runs device inquiries for a client in the background and reports them by events.
    /// </summary>
    public class BluetoothComponent
    {
        private readonly BluetoothClient m_client;

        public BluetoothComponent(BluetoothClient cli)
        {
            this.m_client = cli;
        }

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        /// <summary>
        /// Returns at once; DiscoverDevicesComplete is raised when the client's InquiryLength has
        /// passed, with the devices found: none.
        /// </summary>
        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            Task.Delay(this.m_client.InquiryLength).ContinueWith(t =>
            {
                this.DiscoverDevicesComplete?.Invoke(this, new DiscoverDevicesEventArgs(new BluetoothDeviceInfo[0]));
            });
        }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Removes the pairing with a device; returns false as no device is paired.
        /// </summary>
        public static bool RemoveDevice(BluetoothAddress device)
        {
            return false;
        }
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        public BluetoothDeviceInfo Device { get; }

        /// <summary>
        /// Set by the handler to accept the pairing request.
        /// </summary>
        public bool Confirm { get; set; }
    }

    /// <summary>
    /// Registers a handler for pairing requests, which never arrive here.
    /// </summary>
    public class BluetoothWin32Authentication
    {
        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
        }
    }
}
