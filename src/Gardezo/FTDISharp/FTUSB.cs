/*
 * Wraps one FTDI D2XX device handle with status-checked configuration, read and write calls, and
 * raises DataReceived from a background thread each time the driver signals received characters.
 * Instances come only from the static factories, which keep weakly referenced instances keyed by
 * serial number, so callers asking for the same serial share one object while it stays reachable.
 * Open retries until its timeout and then starts the event thread; Close stops that thread and
 * closes the handle. Each driver call turns a non-OK status into an FTDIException that names the
 * D2XX function.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using FTD2XX_NET;

namespace Gardezo.FTDISharp
{
	public class FTUSB
	{
		public event EventHandler DataReceived;

		FTDI m_ftdi;
		AutoResetEvent m_resetEvent;
		Thread m_thread;
		bool m_stop;
		string m_serialNumber;
		int m_device;

		/// <summary>
		/// An entry whose instance has been collected counts as absent and is overwritten by the
		/// next Put; it stays in the dictionary until then.
		/// </summary>
		static WeakDictionary<string, FTUSB> m_instances = new WeakDictionary<string, FTUSB>();

		class WeakDictionary<TKey, TValue> where TValue : class
		{
			readonly Dictionary<TKey, WeakReference> m_items;
			public WeakDictionary() {
				m_items = new Dictionary<TKey, WeakReference>();
			}
			public void Put(TKey key, TValue value) {
				m_items[key] = new WeakReference(value);
			}
			public bool TryGetValue(TKey key, out TValue value) {
				WeakReference weakReference;
				if (!m_items.TryGetValue(key, out weakReference)) {
					value = null;
					return false;
				}
				// Target is null once the instance is collected, so the lookup reports false with
				// a null value.
				value = (TValue)weakReference.Target;
				return value != null;
			}
		}

		public static FTUSB CreateBySerialNumber(string serialNumber)
		{
			FTUSB instance;
			lock (m_instances) {
				// The lookup and the insertion share one lock, so concurrent calls for the same
				// serial get one instance.
				if (!m_instances.TryGetValue (serialNumber, out instance)) {
					instance = new FTUSB (serialNumber);
					m_instances.Put (serialNumber, instance);
				}
			}
			return instance;
		}

		public static FTUSB CreateByDevice(int device, string serialNumber)
		{
			FTUSB instance;
			lock (m_instances) {
				// Keyed by serial as well: when an instance for that serial already exists, the
				// device index is ignored and that instance is returned.
				if (!m_instances.TryGetValue (serialNumber, out instance)) {
					instance = new FTUSB (device, serialNumber);
					m_instances.Put (serialNumber, instance);
				}
			}
			return instance;
		}

		FTUSB(string serialNumber)
		{
			m_ftdi = new FTDI();
			m_resetEvent = new AutoResetEvent(false);
			// -1 makes Open use the serial number instead of a device index.
			m_device = -1;
			m_serialNumber = serialNumber;
		}

		FTUSB(int device, string serialNumber)
		{
			m_ftdi = new FTDI();
			m_resetEvent = new AutoResetEvent(false);
			m_device = device;
			m_serialNumber = serialNumber;
		}

		public void Open(int timeout_ms = 1000)
		{
			var status = FT_STATUS.FT_OK;
			var msTimeout = Environment.TickCount + timeout_ms;
			bool retrying = false;
			// The first attempt runs without a wait, and each retry sleeps 100 ms first. A 1000 ms
			// timeout allows roughly ten retries, and a timeout of 0 still makes one attempt.
			do {
				if (retrying)
					Thread.Sleep(100);
				else
					retrying = true;

				if (m_device < 0)
					status = (FT_STATUS)m_ftdi.OpenBySerialNumber(m_serialNumber);
				else
					status = (FT_STATUS)m_ftdi.OpenByIndex((uint)m_device);
			} while (status != FT_STATUS.FT_OK && Environment.TickCount < msTimeout);

			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_OpenEx");
				return;
			}

			// Clearing m_stop lets an instance open again after Close. As a background thread, the
			// event thread does not keep the process alive.
			m_stop = false;
			m_thread = new Thread(new ThreadStart(Run));
			m_thread.Priority = ThreadPriority.Normal;
			m_thread.Name = "FTUSB";
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		public static void SetVidPid(uint vid, uint pid)
		{
		}

		public static void GetVidPid(ref uint vid, ref uint pid)
		{
		}

		void WriteEEPROM(FTDI.FT232R_EEPROM_STRUCTURE eeprom)
		{
			var status = (FT_STATUS)m_ftdi.WriteFT232REEPROM (eeprom);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_WriteEEPROM");
			}
		}

		FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE ReadEEPROM()
		{
			var eeprom = new FTDI.FT232R_EEPROM_STRUCTURE ();
			var status = (FT_STATUS)m_ftdi.ReadFT232REEPROM (eeprom);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_SetBaudRate");
			}
			return eeprom;
		}

		// This makes changes to EEPROM take effect
		void CyclePort()
		{
			var status = (FT_STATUS)m_ftdi.CyclePort();
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_CyclePort");
			}
			// With the handle cleared, IsOpen returns false for this object.
			m_ftdi = null; // Must create a new device instance after this call
		}

		/// <summary>
		/// Requires an open device. Only the serial changes in the read-modify-write, and any
		/// failure is rethrown wrapped with this prefix.
		/// </summary>
		public void SetSerialNumber(string sn)
		{
			try {
				var eeprom = ReadEEPROM();
				eeprom.SerialNumber = sn;
				WriteEEPROM(eeprom);
				CyclePort();
			} 
			catch (Exception ex) {
				throw new FTDIException("Failed to set serial number: " + ex.Message, ex);
			}
		}

		public void SetBaudRate(uint baudRate)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.SetBaudRate(baudRate);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_SetBaudRate");
			}
		}

		public void SetDataCharacteristics(FT_DATA_BITS wordLength, FT_STOP_BITS stopBits, FT_PARITY parity)
		{
			var status = FT_STATUS.FT_OK;

			// The enum values are passed through as raw bytes, so FT_STOP_BITS_2 sends 2 and
			// FT_BITS_7 sends 7.
			status = (FT_STATUS)m_ftdi.SetDataCharacteristics((byte)wordLength, (byte)stopBits, (byte)parity);
			if (status !=  FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_SetDataCharacteristics");
			}
		}

		public void SetFlowControl(FT_FLOW_CONTROL flowControl, byte Xon, byte Xoff)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.SetFlowControl((ushort)flowControl, Xon, Xoff);
			if (status !=  FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_SetFlowControl");
			}
		}

		public void SetDTR(bool dtr)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.SetDTR(dtr);
			if (status !=  FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, dtr ? "FT_SetDtr" : "FT_ClrDtr");
			}
		}

		public void SetRTS(bool rts)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.SetRTS(rts);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, rts ? "FT_SetRts" : "FT_ClrRts");
			}
		}

		public void SetTimeouts(uint readTimeout, uint writeTimeout)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.SetTimeouts(readTimeout, writeTimeout);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_SetTimeouts");
			}
		}

		public void SetLatencyTimer(byte timeout)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.SetLatency(timeout);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_SetLatencyTimer");
			}
		}

		public void SetBitMode(byte mask, FT_BIT_MODES bitMode)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.SetBitMode(mask, (byte)bitMode);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_SetBitMode");
			}
		}

		public byte GetBitMode()
		{
			var status = FT_STATUS.FT_OK;
			byte mode = 0;

			// The mode byte comes from the driver's pin-state query.
			status = (FT_STATUS)m_ftdi.GetPinStates(ref mode);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_GetBitMode");
			}

			return mode;
		}

		public bool IsOpen()
		{
			return m_ftdi != null && m_ftdi.IsOpen;
		}

		public void Close()
		{
			// A second Close returns at once. Close before any Open, with m_stop still false,
			// skips the thread join because m_thread is null.
			if (m_stop) {
				return;
			}

			m_stop = true;
			var status = FT_STATUS.FT_OK;
			if (m_ftdi != null) {
				status = (FT_STATUS)m_ftdi.Close();
			}
			// Wakes Run so that it rechecks m_stop and exits; that wake also raises one last
			// DataReceived.
			m_resetEvent.Set();

			// A failed close throws here, after m_stop is set and the thread is signaled, so the
			// join and the clearing of m_thread are skipped.
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_Close");
			}

			// Waits up to 10 seconds for Run to finish before aborting the thread.
			if (m_thread != null && !m_thread.Join(10000))
			{
				m_thread.Abort();
			}
			m_thread = null;
		}

		public void Read(byte[] buffer, uint bytesToRead, ref uint bytesReturned)
		{
			var status = FT_STATUS.FT_OK;

			// bytesReturned can be smaller than bytesToRead.
			status = (FT_STATUS)m_ftdi.Read(buffer, bytesToRead, ref bytesReturned);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_Read");
			}
		}

		public void Write(byte[] buffer, uint bytesToWrite, ref uint bytesWritten)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.Write(buffer, (int)bytesToWrite, ref bytesWritten);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_Write");
			}
		}

		public void GetRxBytesAvailable(ref uint bytesAvailable)
		{
			var status = FT_STATUS.FT_OK;

			status = (FT_STATUS)m_ftdi.GetRxBytesAvailable (ref bytesAvailable);
			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_GetQueueStatus");
			}
		}

		/// <summary>
		/// Each signal of the auto-reset event raises one DataReceived, so a handler may find
		/// several bytes waiting from coalesced signals, or none.
		/// </summary>
		void Run()
		{
			m_ftdi.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, m_resetEvent);

			while (!m_stop)
			{
				m_resetEvent.WaitOne();
				OnDataReceived(EventArgs.Empty);
			}
		}

		static void ThrowFTDIException(FT_STATUS status, string functionName)
		{
			throw new FTDIException(string.Format("Error {0} in function {1}", status, functionName));
		}

		void OnDataReceived(EventArgs e)
		{
			try {
				// Copying the delegate first keeps a concurrent unsubscribe from leaving a null
				// between the check and the call.
				var handler = DataReceived;
				if (handler != null) {
					handler(this, e);
				}
			} catch (Exception ex) {
				// Handler exceptions are logged rather than rethrown, so the event thread keeps
				// running.
				Console.WriteLine("[FTUSB] (OnDataReceived) - Exception: {0}", ex.ToString());
			}
		}

		public enum FT_DATA_BITS : byte
		{
			FT_BITS_8 = 8,
			FT_BITS_7 = 7
		}

		public enum FT_STOP_BITS : byte
		{
			FT_STOP_BITS_1 = 0,
			FT_STOP_BITS_2 = 2
		}

		public enum FT_PARITY : byte
		{
			FT_PARITY_NONE = 0,
			FT_PARITY_ODD = 1,
			FT_PARITY_EVEN = 2,
			FT_PARITY_MARK = 3,
			FT_PARITY_SPACE = 4
		}

		/// <summary>
		/// Flow-control modes passed to SetFlowControl as ushort values.
		/// </summary>
		public enum FT_FLOW_CONTROL : ushort
		{
			FT_FLOW_NONE = 0x0000,
			FT_FLOW_RTS_CTS = 0x0100,
			FT_FLOW_DTR_DSR = 0x0200,
			FT_FLOW_XON_XOFF = 0x0400
		}

		public enum FT_BIT_MODES : byte
		{
			FT_BIT_MODE_RESET = 0x00,
			FT_BIT_MODE_ASYNC_BITBANG = 0x01,
			FT_BIT_MODE_MPSSE = 0x02,
			FT_BIT_MODE_SYNC_BITBANG = 0x04,
			FT_BIT_MODE_MCU_HOST = 0x08,
			FT_BIT_MODE_FAST_SERIAL = 0x10,
			FT_BIT_MODE_CBUS_BITBANG = 0x20,
			FT_BIT_MODE_SYNC_FIFO = 0x40
		}

		/// <summary>
		/// FT_OK is 0 and each later name takes the next integer; these names appear in the
		/// exception messages.
		/// </summary>
		enum FT_STATUS
		{
			FT_OK = 0,
			FT_INVALID_HANDLE,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INSUFFICIENT_RESOURCES,
			FT_INVALID_PARAMETER,
			FT_INVALID_BAUD_RATE,
			FT_DEVICE_NOT_OPENED_FOR_ERASE,
			FT_DEVICE_NOT_OPENED_FOR_WRITE,
			FT_FAILED_TO_WRITE_DEVICE,
			FT_EEPROM_READ_FAILED,
			FT_EEPROM_WRITE_FAILED,
			FT_EEPROM_ERASE_FAILED,
			FT_EEPROM_NOT_PRESENT,
			FT_EEPROM_NOT_PROGRAMMED,
			FT_INVALID_ARGS,
			FT_NOT_SUPPORTED,
			FT_OTHER_ERROR
		};
	}
}
