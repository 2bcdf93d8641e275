// Stands in for the 32feet.NET Bluetooth library (InTheHand.Net.Sockets), which can't be had
// here: the client and device info members BluetoothStream and BluetoothStreamFactory call. There
// is no Bluetooth radio, so a connection never succeeds.
using System;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// A device an inquiry found; with no radio none is ever found, so none is made.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; }
    }

    public class BluetoothClient : IDisposable
    {
        public BluetoothClient()
        {
            this.InquiryLength = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// How long an inquiry for devices runs.
        /// </summary>
        public TimeSpan InquiryLength { get; set; }

        public bool Connected
        {
            get { return false; }
        }

        /// <summary>
        /// No device answers, so this throws as a connection to an absent host does.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (remoteEP == null)
            {
                throw new ArgumentNullException("remoteEP");
            }

            throw new SocketException((int)SocketError.HostNotFound);
        }

        public NetworkStream GetStream()
        {
            throw new InvalidOperationException("The operation is not allowed on non-connected sockets.");
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
        }
    }
}
