// Stands in for the 32feet.NET Bluetooth library (InTheHand.Net), which can't be had here: the
// address and end point types BluetoothStream uses.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    /// <summary>
    /// A 48-bit Bluetooth device address.
    /// </summary>
    public sealed class BluetoothAddress : IEquatable<BluetoothAddress>
    {
        private readonly long m_address;

        public BluetoothAddress(long address)
        {
            this.m_address = address & 0xFFFFFFFFFFFFL;
        }

        /// <summary>
        /// Takes twelve hex digits, bare ("0011223344AA") or in pairs split by ':' or '-'.
        /// </summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            if (bluetoothString == null)
            {
                throw new ArgumentNullException("bluetoothString");
            }

            string digits = bluetoothString.Replace(":", "").Replace("-", "");
            long address;
            if (digits.Length != 12 || !long.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out address))
            {
                throw new FormatException("bluetoothString is not a valid Bluetooth address.");
            }

            return new BluetoothAddress(address);
        }

        /// <summary>
        /// Twelve upper-case hex digits with no separators, which Parse reads back.
        /// </summary>
        public override string ToString()
        {
            return this.m_address.ToString("X12", CultureInfo.InvariantCulture);
        }

        public bool Equals(BluetoothAddress other)
        {
            return other != null && other.m_address == this.m_address;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BluetoothAddress);
        }

        public override int GetHashCode()
        {
            return this.m_address.GetHashCode();
        }
    }

    /// <summary>
    /// A service on a Bluetooth device.
    /// </summary>
    public class BluetoothEndPoint : System.Net.EndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
        }
    }
}
