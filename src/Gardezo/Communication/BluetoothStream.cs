/*
 * Connects to a Bluetooth device at an address and service GUID taken from connection parameters,
 * and exposes its network stream through Read and Write. After connecting, Open starts a
 * background task that polls the stream every 10 ms and calls OnDataReceived while bytes are
 * waiting. Each constructor registers its address in a static set, and the static pairing handler
 * confirms a request only when the device is in that set. Read returns 0 and Write does nothing
 * until Open has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reactive.Linq;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.Communication
{
	class BluetoothStream : Stream
	{
		/// <summary>
		/// Keys that the constructor looks up in the connection parameters.
		/// </summary>
		public const string BT_ADDRESS = "Address";
		public const string BT_SERIAL = "SerialNumber";
		public const string BT_SERVICE = "ServiceID";
		public const string BT_RSSI = "RSSI";

		/// <summary>
		/// Shared by all instances and by the static pairing callback; each access locks the set
		/// itself.
		/// </summary>
		private static readonly HashSet<BluetoothAddress> m_instrumentAddresses = new HashSet<BluetoothAddress>();
		/// <summary>
		/// Constructed once, when the class is first used; it routes pairing requests to
		/// OnPairingRequest.
		/// </summary>
		private static BluetoothWin32Authentication m_authenticator = new BluetoothWin32Authentication(OnPairingRequest);

		private static void OnPairingRequest(object sender, BluetoothWin32AuthenticationEventArgs e)
		{
			lock (m_instrumentAddresses)
			{
				// A request with no device, or from an address no constructor registered, is
				// refused.
				e.Confirm = e.Device != null && m_instrumentAddresses.Contains(e.Device.DeviceAddress);
			}
		}

		private Guid m_serviceID;
		private BluetoothAddress m_address;
		private string m_serial;
		private BluetoothClient m_client;
		private NetworkStream m_stream;
		private System.Threading.Tasks.Task m_streamWatcher;

		public BluetoothStream(ConnectionParameters connectionParameters)
		{
			// Guid.Parse and BluetoothAddress.Parse throw on malformed text, so a bad parameter
			// stops construction before the address is registered.
			m_serviceID = Guid.Parse(connectionParameters.GetString(BT_SERVICE));
			m_serial = connectionParameters.GetString(BT_SERIAL);
			m_address = BluetoothAddress.Parse(connectionParameters.GetString(BT_ADDRESS)); 
			lock (m_instrumentAddresses)
			{
				m_instrumentAddresses.Add(m_address);
			}
		}

		public override void Accept()
		{
			throw new InvalidOperationException("Bluetooth transport does not support server operations");
		}

		public override void Open()
		{
			if (IsOpen())
				return;

			var endpoint = new BluetoothEndPoint(m_address, m_serviceID);
			m_client = new BluetoothClient();
			try
			{
				m_client.Connect(endpoint);
			}
			catch (Exception ex)
			{
				// When the failure message mentions "unreachable network", the stored pairing is
				// removed and the connect is tried once more, and a second failure propagates
				// unwrapped. Any other failure is rethrown wrapped with a user-facing message.
				if (ex.Message.Contains("unreachable network"))
				{
					BluetoothSecurity.RemoveDevice(m_address); // Fallback to the "default" behavior
					m_client.Connect(endpoint);
				}
				else
					throw new Exception("Connection Failed, Please make sure device is powered on and available", ex);
			}
			m_stream = m_client.GetStream();
			m_stream.ReadTimeout = 20;
			m_stream.WriteTimeout = 20;

			// The loop ends when Close clears m_stream, which raises NullReferenceException, or
			// when the stream is disposed. Any other exception ends the task with a fault.
			m_streamWatcher = new System.Threading.Tasks.Task (() =>
			{
				while (true) {
					try
					{
						bool dataAvailable = m_stream.DataAvailable;
						if (dataAvailable) {
							OnDataReceived(EventArgs.Empty);
						}
						System.Threading.Thread.Sleep (10);
					}
					catch(NullReferenceException) {
						break;
					}
					catch(ObjectDisposedException) {
						break;
					}
				}
			});
			m_streamWatcher.Start ();
		}

		public override bool IsOpen()
		{
			if (m_client == null)
				return false;

			return m_client.Connected;
		}

		public override void Close()
		{
			if (!IsOpen())
			{
				return;
			}

			if (m_client.Connected)
			{
				m_client.Close();
			}

			// With m_client null, IsOpen reports false, and clearing m_stream ends the watcher
			// loop.
			m_client.Dispose();
			m_client = null;
			m_stream = null;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (IsOpen()) {
				try {
					// Reads only when data is waiting, so the call does not block; any exception
					// is swallowed and 0 is returned.
					if (m_stream.DataAvailable)
						return m_stream.Read(buffer, offset, count);
				}
				catch (Exception) {
				}
			}

			return 0;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (IsOpen()) {
				try {
					// Exceptions are swallowed, so the caller gets no sign that a write failed.
					m_stream.Write(buffer, offset, count);
				}
				catch (Exception) {
				}
			}
		}
	}
}
