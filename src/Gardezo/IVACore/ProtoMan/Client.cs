/*
 * Turns a framed message link into blocking request/reply calls. Open builds a Core over a Link on
 * the given stream, subscribes to the core's Closed and MessageReceived events, and runs the
 * core's handshake, which yields the peer's VersionInfo. Each request method takes _Lock, throws
 * any pending error, stores the reply id it expects in _ResponseID, writes a message with that id
 * and its arguments, and blocks on _Event. The MessageReceived handler reads the reply's id,
 * records an error reply or mismatch in _Exception and releases the waiter. The caller then checks
 * for errors again and reads the payload from _Core. Open must succeed first: _Closed starts true,
 * so every request throws until then.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using Mirotix.Platform;

namespace Gardezo.IVACore.ProtoMan
{
	public class Client
	{
		public delegate void CommandEventHandler(string name, int count, int idleTime_ms, int waitTime_ms, int runTime_ms, string exception);

		/// <summary>
		/// Built from fixed fields separated by semicolons, followed by the running assembly's
		/// version, so the value changes whenever the assembly version does.
		/// </summary>
		public readonly Mirotix.Platform.ProtoMan.VersionInfo VersionInfo = new Mirotix.Platform.ProtoMan.VersionInfo("2;" + "iVA" + ";" + "39" + ";" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

		/// <summary>
		/// Created anew by each Open and null until the first Open, which is why IsOpen, Close and
		/// Terminate test it before use.
		/// </summary>
		private Core _Core;
		/// <summary>
		/// Held by Open and by every request, so only one request is outstanding at a time. The two
		/// core event handlers do not take it, since they must run while a request holds it and
		/// waits on _Event.
		/// </summary>
		private Object _Lock = new Object();
		/// <summary>
		/// Id of the reply the pending request waits for, or -1 when none is pending; requests
		/// write it under _Lock, and the handlers reset it to -1.
		/// </summary>
		private int _ResponseID;
		/// <summary>
		/// True from construction until Open finds the core open, and true again once the core
		/// reports it closed; CheckForErrors turns it into a ConnectionException.
		/// </summary>
		private bool _Closed;
		/// <summary>
		/// Failure left by the event handlers for the waiting or next caller; CheckForErrors throws
		/// it once and then clears it.
		/// </summary>
		private Exception _Exception;
		/// <summary>
		/// Auto-reset, so each Set lets exactly one WaitOne return and resets, and the next request
		/// blocks again until its own reply arrives.
		/// </summary>
		private AutoResetEvent _Event = new AutoResetEvent(false);
		private Mirotix.Platform.ProtoMan.Stream _Stream;
		/// <summary>
		/// Only when this is true does Open hand _Logger to the Link.
		/// </summary>
		private bool _Debug;
		/// <summary>
		/// Default logger; the constructor replaces it only when given a non-null one.
		/// </summary>
		private Logger _Logger = new Logger(null, true);

		public event EventHandler<Mirotix.Platform.ProtoMan.ClosedEventArgs> Closed;
		public event CommandEventHandler Command;

		/// <summary>
		/// Initializes a new instance of the <see cref="Client"/> class.
		/// </summary>
		/// <param name="aStream">A stream.</param>
		/// <param name="debug">if set to <c>true</c> debug output will be written to the logger.</param>
		/// <param name="logger">The logger.</param>
		internal Client(Mirotix.Platform.ProtoMan.Stream aStream, Boolean debug, Logger logger)
		{
			_ResponseID = -1;
			// Starting closed makes requests issued before Open fail in CheckForErrors before they
			// ever touch the still-null _Core.
			_Closed = true;
			_Exception = null;
			_Stream = aStream;
			_Debug = debug;
			// A null logger leaves the default created by the field initializer in place.
			if (logger != null)
			{
				_Logger = logger;
			}
		}
		
		/// <summary>
		/// Returns the version info produced by the core's handshake; without a stream it throws
		/// ConnectionException before creating anything.
		/// </summary>
		public virtual Mirotix.Platform.ProtoMan.VersionInfo Open()
        {
			if (_Stream == null)
			{
				throw new ConnectionException("No communications layer provided");
			}

			// In non-debug mode the Link receives null rather than the logger.
			_Core = new Core(new Link(_Stream, (_Debug ? _Logger : null)));
			// Handlers are attached before Core.Open, so a close or message raised during the
			// handshake is already handled.
			_Core.Closed += new EventHandler<Mirotix.Platform.ProtoMan.ClosedEventArgs>(_Core_Closed);
			_Core.MessageReceived += new Core.MessageReceivedEventhandler(_Core_MessageReceived);

			lock (_Lock)
			{
				// Clears a release left over from an earlier close, which would otherwise let the
				// first WaitOne return at once with no reply.
				_Event.Reset();
				_Closed = false;
				_Exception = null;

				Mirotix.Platform.ProtoMan.VersionInfo vers;
				try
				{
					vers = _Core.Open();
				}
				finally
				{
					// Runs even when Core.Open throws, so _Closed matches the core's real state
					// before the exception leaves this method.
					_Closed = !_Core.IsOpen();
				}

				// Throws a failure a handler recorded during the handshake, or "Connection closed"
				// when the core did not end up open.
				CheckForErrors();
				return vers;
			}
		}
		
		/// <summary>
		/// False before the first Open as well as after the core is no longer open.
		/// </summary>
		public Boolean IsOpen()
		{
			return ((_Core != null) && (_Core.IsOpen()));
		}


    	/// <summary>
    	/// Does not take _Lock, so it can be called while another thread is blocked inside a
    	/// request; if the core then raises Closed, _Core_Closed releases that waiter.
    	/// </summary>
    	public virtual void Close()
        {
			if (_Core != null) 
			{
				_Core.Close();
			}
		}

        /// <summary>
        /// Like Close it skips _Lock and does nothing before Open; the message is passed to the
        /// core as given.
        /// </summary>
        public virtual void Terminate(string message)
        {
            if (_Core != null)
            {
                _Core.Terminate(message);
            }
        }

		/// <summary>
		/// Template used by every request method in this class: id 2 is sent, and the reply must
		/// carry id 2, otherwise the handler records an exception that the second CheckForErrors
		/// throws. The first CheckForErrors throws anything left from earlier traffic before a byte
		/// is written.
		/// </summary>
		public virtual Byte A1_GetProgramPartition()
		{
			lock (_Lock)
			{
				CheckForErrors();

				// Set before the message is written, so a reply that arrives quickly already finds
				// the id it is compared against.
				_ResponseID = 2;
				_Core.WriteMessageBegin(2);
				_Core.WriteMessageEnd();

				// No timeout: this returns only once the handler has seen a reply or _Core_Closed
				// has fired.
				_Event.WaitOne();

				CheckForErrors();
				// The handler consumed only the message header, so the payload is still in _Core;
				// this reads its single byte.
				return _Core.ReadByte();
			}
		}

		/// <summary>
		/// FileData serializes its own fields after the id; the reply body is one bool.
		/// </summary>
		public virtual Boolean A2_SendData(FileData data)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 3;
				_Core.WriteMessageBegin(3);
				data.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadBool();
			}
		}

		/// <summary>
		/// Sends the section as one byte followed by checksum and length as UInt64 values, and
		/// returns the UInt64 carried by the reply.
		/// </summary>
		public virtual UInt64 A3_VerifyData(MemorySection section, UInt64 checksum, UInt64 iLength)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 4;
				_Core.WriteMessageBegin(4);
				_Core.WriteByte((byte)section);
				_Core.WriteUInt64(checksum);
				_Core.WriteUInt64(iLength);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt64();
			}
		}

		/// <summary>
		/// The reply body is parsed by Info.Read into a new instance.
		/// </summary>
		public virtual Info Poll()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 45;
				_Core.WriteMessageBegin(45);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new Info().Read(this._Core);
			}
		}

		/// <summary>
		/// Same shape as Poll, with id 7 and a DiagnosticsInfo body.
		/// </summary>
		public virtual DiagnosticsInfo DiagnosticsPoll()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 7;
				_Core.WriteMessageBegin(7);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new DiagnosticsInfo().Read(this._Core);
			}
		}

		/// <summary>
		/// Sends the text as ASCII bytes followed by a zero terminator, so a 15-character value
		/// puts 16 bytes on the wire. Encoding.ASCII turns non-ASCII characters into '?', and a
		/// null string throws inside GetBytes.
		/// </summary>
		public virtual void SetPartNumber(string pnum)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 62;
				_Core.WriteMessageBegin(62);
				byte[] strBytes1 = Encoding.ASCII.GetBytes(pnum);
				// The limit counts bytes before the terminator: "ABC" gives 3 and passes, while 16
				// bytes throw.
				if (strBytes1.Length > 15) throw new Exception(string.Format("Sent string length of {0} for pnum exceeds maximum size of 15", strBytes1.Length));
				for (int i = 0; i < strBytes1.Length; i++)
				{
					_Core.WriteByte(strBytes1[i]);
				}
				_Core.WriteByte(0);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// Reads a zero-terminated ASCII reply into a 16-byte buffer, one byte more than the
		/// longest value SetPartNumber accepts.
		/// </summary>
		public virtual string GetPartNumber()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 26;
				_Core.WriteMessageBegin(26);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				var retVal1 = new byte[16];
				int count2 = 0;
				// The bound is tested before each read, so at most 16 bytes are consumed. For
				// bytes 'A', 'B', 0 the loop stores A and B, stops on the zero with count2 = 2,
				// and the method returns "AB".
				while ((count2 < retVal1.Length) && ((retVal1[count2] = _Core.ReadByte()) != 0))
					count2++;
				// Reaching 16 means none of the 16 bytes was a terminator, that is, a value of 16
				// or more characters.
				if (count2 == retVal1.Length) throw new Exception("Received string length for retVal exceeds maximum size of 15");
				return Encoding.ASCII.GetString(retVal1, 0, count2);
			}
		}

		/// <summary>
		/// Same encoding as SetPartNumber with a 5-byte limit, so at most 6 bytes go out including
		/// the terminator.
		/// </summary>
		public virtual void SetBuildStandard(string snum)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 49;
				_Core.WriteMessageBegin(49);
				byte[] strBytes1 = Encoding.ASCII.GetBytes(snum);
				if (strBytes1.Length > 5) throw new Exception(string.Format("Sent string length of {0} for snum exceeds maximum size of 5", strBytes1.Length));
				for (int i = 0; i < strBytes1.Length; i++)
				{
					_Core.WriteByte(strBytes1[i]);
				}
				_Core.WriteByte(0);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// Mirror of GetPartNumber with a 6-byte buffer; the terminator must arrive at index 5 at
		/// the latest.
		/// </summary>
		public virtual string GetBuildStandard()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 11;
				_Core.WriteMessageBegin(11);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				var retVal1 = new byte[6];
				int count2 = 0;
				while ((count2 < retVal1.Length) && ((retVal1[count2] = _Core.ReadByte()) != 0))
					count2++;
				if (count2 == retVal1.Length) throw new Exception("Received string length for retVal exceeds maximum size of 5");
				return Encoding.ASCII.GetString(retVal1, 0, count2);
			}
		}

		/// <summary>
		/// Same scheme with a 12-byte limit; GetSerialNumber reads it back under a different id.
		/// </summary>
		public virtual void SetSerialNumber(string bs)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 67;
				_Core.WriteMessageBegin(67);
				byte[] strBytes1 = Encoding.ASCII.GetBytes(bs);
				if (strBytes1.Length > 12) throw new Exception(string.Format("Sent string length of {0} for bs exceeds maximum size of 12", strBytes1.Length));
				for (int i = 0; i < strBytes1.Length; i++)
				{
					_Core.WriteByte(strBytes1[i]);
				}
				_Core.WriteByte(0);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// 13-byte buffer: up to 12 characters plus the zero.
		/// </summary>
		public virtual string GetSerialNumber()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 33;
				_Core.WriteMessageBegin(33);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				var retVal1 = new byte[13];
				int count2 = 0;
				while ((count2 < retVal1.Length) && ((retVal1[count2] = _Core.ReadByte()) != 0))
					count2++;
				if (count2 == retVal1.Length) throw new Exception("Received string length for retVal exceeds maximum size of 12");
				return Encoding.ASCII.GetString(retVal1, 0, count2);
			}
		}

		/// <summary>
		/// The ConfigurationVersions object writes its own fields; GetConfigVersions parses the
		/// reply back into a new instance.
		/// </summary>
		public virtual void SetConfigVersions(ConfigurationVersions vers)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 53;
				_Core.WriteMessageBegin(53);
				vers.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual ConfigurationVersions GetConfigVersions()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 14;
				_Core.WriteMessageBegin(14);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new ConfigurationVersions().Read(this._Core);
			}
		}

		/// <summary>
		/// CalData is written and read by its own Write and Read; the set uses id 50 and the get id
		/// 12.
		/// </summary>
		public virtual void SetCalData(CalData calData)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 50;
				_Core.WriteMessageBegin(50);
				calData.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual CalData GetCalData()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 12;
				_Core.WriteMessageBegin(12);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new CalData().Read(this._Core);
			}
		}

		/// <summary>
		/// No arguments and no reply body; success is simply a reply with the matching id.
		/// </summary>
		public virtual void ClearAlarms()
        {
			lock (_Lock) 
			{
				CheckForErrors();

				_ResponseID = 6;
				_Core.WriteMessageBegin(6);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The timeout goes out as a UInt16, which caps it at 65535 ms.
		/// </summary>
		public virtual void Identify(UInt16 timeout_ms)
        {
			lock (_Lock) 
			{
				CheckForErrors();

				_ResponseID = 44;
				_Core.WriteMessageBegin(44);
				_Core.WriteUInt16(timeout_ms);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}


		/// <summary>
		/// Returns the UInt32 the reply carries.
		/// </summary>
		public virtual UInt32 GetEEPROMWriteCount()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 16;
				_Core.WriteMessageBegin(16);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// Enum arguments go on the wire as one byte each, here and in SetChargingMode.
		/// </summary>
		public virtual void SetCommunicationMode(CommunicationMode mode)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 52;
				_Core.WriteMessageBegin(52);
				_Core.WriteByte((byte)mode);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual void SetChargingMode(ChargingMode mode)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 51;
				_Core.WriteMessageBegin(51);
				_Core.WriteByte((byte)mode);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The reply is parsed into a new ClockEventDataT.
		/// </summary>
		public virtual ClockEventDataT GetPiconetClock()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 27;
				_Core.WriteMessageBegin(27);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new ClockEventDataT().Read(this._Core);
			}
		}

		/// <summary>
		/// Only waits for the matching reply; it does not close this client.
		/// </summary>
		public virtual void TurnOff()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 93;
				_Core.WriteMessageBegin(93);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The state goes out as a single byte.
		/// </summary>
		public virtual void SetInstrumentState(InstrumentState state)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 59;
				_Core.WriteMessageBegin(59);
				_Core.WriteByte((byte)state);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The byte is cast to the enum without a check, so a value the enum does not define is
		/// returned as is; GetPowerMode and GetMeasurementMode work the same way.
		/// </summary>
		public virtual InstrumentState GetInstrumentState()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 22;
				_Core.WriteMessageBegin(22);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return (InstrumentState)_Core.ReadByte();
			}
		}

		public virtual void SetPowerMode(PowerMode mode)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 63;
				_Core.WriteMessageBegin(63);
				_Core.WriteByte((byte)mode);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual PowerMode GetPowerMode()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 28;
				_Core.WriteMessageBegin(28);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return (PowerMode)_Core.ReadByte();
			}
		}

		public virtual MeasurementMode GetMeasurementMode()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 25;
				_Core.WriteMessageBegin(25);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return (MeasurementMode)_Core.ReadByte();
			}
		}

		/// <summary>
		/// The state byte selects which definition the reply carries.
		/// </summary>
		public virtual InstrumentStateDefinition GetInstrumentStateDefinition(InstrumentState state)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 23;
				_Core.WriteMessageBegin(23);
				_Core.WriteByte((byte)state);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new InstrumentStateDefinition().Read(this._Core);
			}
		}

		/// <summary>
		/// The state byte is written before the definition's own fields.
		/// </summary>
		public virtual void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinitions)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 60;
				_Core.WriteMessageBegin(60);
				_Core.WriteByte((byte)state);
				stateDefinitions.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The location byte selects the filter bank; the reply is parsed into a new definition.
		/// </summary>
		public virtual FilterBankDefinition GetFilterBankDefinition(Byte location)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 18;
				_Core.WriteMessageBegin(18);
				_Core.WriteByte(location);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new FilterBankDefinition().Read(this._Core);
			}
		}

		/// <summary>
		/// Location byte first, then the definition's own fields.
		/// </summary>
		public virtual void SetFilterBankDefinition(Byte location, FilterBankDefinition definition)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 55;
				_Core.WriteMessageBegin(55);
				_Core.WriteByte(location);
				definition.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The switch, filter-bank, six-port, enable and LED state pairs below share one pattern:
		/// the set writes the object's own fields, and the get parses a new instance from the
		/// reply.
		/// </summary>
		public virtual SwitchState GetSwitchState()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 37;
				_Core.WriteMessageBegin(37);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new SwitchState().Read(this._Core);
			}
		}

		public virtual void SetSwitchState(SwitchState state)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 69;
				_Core.WriteMessageBegin(69);
				state.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual FilterBankSwitches GetFilterBankSwitches()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 19;
				_Core.WriteMessageBegin(19);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new FilterBankSwitches().Read(this._Core);
			}
		}

		public virtual void SetFilterBankSwitches(FilterBankSwitches switches) 
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 56;
				_Core.WriteMessageBegin(56);
				switches.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual SixPortSwitches GetSixPortSwitches()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 34;
				_Core.WriteMessageBegin(34);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new SixPortSwitches().Read(this._Core);
			}
		}

		public virtual void SetSixPortSwitches(SixPortSwitches switches) 
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 68;
				_Core.WriteMessageBegin(68);
				switches.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual EnableState GetEnableState()            
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 17;
				_Core.WriteMessageBegin(17);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new EnableState().Read(this._Core);
			}
		}

		public virtual void SetEnableState(EnableState state)             
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 54;
				_Core.WriteMessageBegin(54);
				state.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual LedState GetLedState()          
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 24;
				_Core.WriteMessageBegin(24);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new LedState().Read(this._Core);
			}
		}

		public virtual void SetLedState(LedState state)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 61;
				_Core.WriteMessageBegin(61);
				state.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// Writes the state byte, then the ADC parameters' own fields.
		/// </summary>
		public virtual void SetupCalibration(InstrumentState state, ADCParams adcParams)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 78;
				_Core.WriteMessageBegin(78);
				_Core.WriteByte((byte)state);
				adcParams.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// Returns the UInt32 the reply carries.
		/// </summary>
		public virtual UInt32 GetCalStorageSize()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 13;
				_Core.WriteMessageBegin(13);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// The offset goes out as a UInt32; the reply is parsed as a FileData, the same type
		/// A2_SendData writes.
		/// </summary>
		public virtual FileData GetData(UInt32 offset)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 15;
				_Core.WriteMessageBegin(15);
				_Core.WriteUInt32(offset);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new FileData().Read(this._Core);
			}
		}

		/// <summary>
		/// Wire order: the state byte; the synthOp count as a UInt16 and one byte per entry; the
		/// range count as a UInt16 and each Range's own fields; then numberSweeps, the injection
		/// side byte and fixed_Hz.
		/// </summary>
		public virtual void SetupSweep(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, UInt32 numberSweeps, LOInjectionSide injectionSide, UInt64 fixed_Hz)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 80;
				_Core.WriteMessageBegin(80);
				_Core.WriteByte((byte)state);
				// Each array is length-checked just before its part is written: 3 synth entries
				// throw, while 2 entries send a count of 2 followed by two bytes.
				if (synthOp.Length > 2) throw new Exception(string.Format("Sent array length of {0} for synthOp exceeds maximum size of 2", synthOp.Length));
				_Core.WriteUInt16((UInt16)synthOp.Length);
				for (int i = 0; i < synthOp.Length; i++)
				{
					_Core.WriteByte((byte)synthOp[i]);
				}
				// At most 8 ranges; an empty array sends a count of 0 and no range data.
				if (sweepRanges_Hz.Length > 8) throw new Exception(string.Format("Sent array length of {0} for sweepRanges_Hz exceeds maximum size of 8", sweepRanges_Hz.Length));
				_Core.WriteUInt16((UInt16)sweepRanges_Hz.Length);
				for (int i = 0; i < sweepRanges_Hz.Length; i++)
				{
					sweepRanges_Hz[i].Write(_Core);
				}
				_Core.WriteUInt32(numberSweeps);
				_Core.WriteByte((byte)injectionSide);
				_Core.WriteUInt64(fixed_Hz);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// Fields go out in parameter order: the bool, then frequency, threshold and slope for the
		/// high side, then the same three for the low side.
		/// </summary>
		public virtual void SetupRxSwitching(Boolean rxSwitchingEnabled, UInt16 rxHighFreq_MHz, UInt16 rxHighThreshold, float rxHighSlope, UInt16 rxLowFreq_MHz, UInt16 rxLowThreshold, float rxLowSlope)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 79;
				_Core.WriteMessageBegin(79);
				_Core.WriteBool(rxSwitchingEnabled);
				_Core.WriteUInt16(rxHighFreq_MHz);
				_Core.WriteUInt16(rxHighThreshold);
				_Core.WriteSingle(rxHighSlope);
				_Core.WriteUInt16(rxLowFreq_MHz);
				_Core.WriteUInt16(rxLowThreshold);
				_Core.WriteSingle(rxLowSlope);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// Sends a UInt16 offset and a byte delay, so the delay's type limits it to 255 ms, and
		/// returns the UInt32 from the reply.
		/// </summary>
		public virtual UInt32 SetupTransometerTx(UInt16 startOffset_ms, Byte pointDelay_ms)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 82;
				_Core.WriteMessageBegin(82);
				_Core.WriteUInt16(startOffset_ms);
				_Core.WriteByte(pointDelay_ms);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// start_ticks goes first as a UInt32, followed by the offset, the delay byte and the
		/// Single filter offset.
		/// </summary>
		public virtual void SetupTransometerRx(UInt32 start_ticks, UInt16 startOffset_ms, Byte pointDelay_ms, Single ifFilterOffset_kHz)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 81;
				_Core.WriteMessageBegin(81);
				_Core.WriteUInt32(start_ticks);
				_Core.WriteUInt16(startOffset_ms);
				_Core.WriteByte(pointDelay_ms);
				_Core.WriteSingle(ifFilterOffset_kHz);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The mode goes out as a byte; the reply's bool is returned unchanged.
		/// </summary>
		public virtual Boolean StartMeasurement(MeasurementMode mode)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 83;
				_Core.WriteMessageBegin(83);
				_Core.WriteByte((byte)mode);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadBool();
			}
		}

		public virtual Boolean StopMeasurement()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 85;
				_Core.WriteMessageBegin(85);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadBool();
			}
		}

		/// <summary>
		/// Sweep status, sweep data and raw ADC values are each parsed into a new object from the
		/// reply body.
		/// </summary>
		public virtual SweepStatus GetSweepStatus()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 36;
				_Core.WriteMessageBegin(36);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new SweepStatus().Read(this._Core);
			}
		}

		public virtual PortSweepData GetSweepData()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 35;
				_Core.WriteMessageBegin(35);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new PortSweepData().Read(this._Core);
			}
		}

		public virtual RawADCValues GetRawADCValues()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 29;
				_Core.WriteMessageBegin(29);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new RawADCValues().Read(this._Core);
			}
		}

		/// <summary>
		/// The ADC mode goes out as one byte; GetADCMode casts the reply byte back without a check.
		/// </summary>
		public virtual void SetADCMode(ADC_Mode mode)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 46;
				_Core.WriteMessageBegin(46);
				_Core.WriteByte((byte)mode);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual ADC_Mode GetADCMode()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 8;
				_Core.WriteMessageBegin(8);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return (ADC_Mode)_Core.ReadByte();
			}
		}

		public virtual ADCParams GetADCParams()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 9;
				_Core.WriteMessageBegin(9);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new ADCParams().Read(this._Core);
			}
		}

		public virtual void SetADCParams(ADCParams adcParams)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 47;
				_Core.WriteMessageBegin(47);
				adcParams.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// In every synth request the device selector byte comes first; SynthPoll returns a parsed
		/// SynthInfo.
		/// </summary>
		public virtual SynthInfo SynthPoll(Synth device)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 89;
				_Core.WriteMessageBegin(89);
				_Core.WriteByte((byte)device);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new SynthInfo().Read(this._Core);
			}
		}

		/// <summary>
		/// The frequency is a full UInt64 here, while SetSynthResolution sends a UInt32.
		/// </summary>
		public virtual void SetSynthFrequency(Synth device, UInt64 freq_Hz)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 73;
				_Core.WriteMessageBegin(73);
				_Core.WriteByte((byte)device);
				_Core.WriteUInt64(freq_Hz);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual void SetSynthResolution(Synth device, UInt32 freq_Hz)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 76;
				_Core.WriteMessageBegin(76);
				_Core.WriteByte((byte)device);
				_Core.WriteUInt32(freq_Hz);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual void SetSynthPower(Synth device, SynthPower power)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 75;
				_Core.WriteMessageBegin(75);
				_Core.WriteByte((byte)device);
				_Core.WriteByte((byte)power);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual void SetSynthMode(Synth device, SynthMode mode)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 74;
				_Core.WriteMessageBegin(74);
				_Core.WriteByte((byte)device);
				_Core.WriteByte((byte)mode);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 71;
				_Core.WriteMessageBegin(71);
				_Core.WriteByte((byte)device);
				_Core.WriteByte((byte)algorithm);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The ppm value goes out as a Single, and GetSynthCorrectionPPM reads one back.
		/// </summary>
		public virtual void SetSynthCorrectionPPM(Single ppm)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 72;
				_Core.WriteMessageBegin(72);
				_Core.WriteSingle(ppm);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual Single GetSynthCorrectionPPM()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 40;
				_Core.WriteMessageBegin(40);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadSingle();
			}
		}

		/// <summary>
		/// Sends the device byte, then the reg byte, and returns the UInt32 from the reply.
		/// </summary>
		public virtual UInt32 GetSynthRegVal(Synth device, Byte reg)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 41;
				_Core.WriteMessageBegin(41);
				_Core.WriteByte((byte)device);
				_Core.WriteByte(reg);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// Transmitter and receiver frequencies travel as UInt64 values in both directions.
		/// </summary>
		public virtual void SetTransmitterFrequency(UInt64 frequency_Hz)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 77;
				_Core.WriteMessageBegin(77);
				_Core.WriteUInt64(frequency_Hz);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual UInt64 GetTransmitterFrequency()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 42;
				_Core.WriteMessageBegin(42);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt64();
			}
		}

		public virtual void SetReceiverFrequency(UInt64 frequency_Hz)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 64;
				_Core.WriteMessageBegin(64);
				_Core.WriteUInt64(frequency_Hz);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual UInt64 GetReceiverFrequency()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 30;
				_Core.WriteMessageBegin(30);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt64();
			}
		}

		/// <summary>
		/// The side goes out as a byte, and the getter casts the reply byte back without a check.
		/// </summary>
		public virtual void SetReceiverLOInjectionSide(LOInjectionSide side)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 66;
				_Core.WriteMessageBegin(66);
				_Core.WriteByte((byte)side);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual LOInjectionSide GetReceiverLOInjectionSide()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 32;
				_Core.WriteMessageBegin(32);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return (LOInjectionSide)_Core.ReadByte();
			}
		}

		/// <summary>
		/// The offset, HPBW and IFBW values below all travel as Single in both directions.
		/// </summary>
		public virtual void SetReceiverIFFilterFreqOffset(Single offset_kHz)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 65;
				_Core.WriteMessageBegin(65);
				_Core.WriteSingle(offset_kHz);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual Single GetReceiverIFFilterFreqOffset()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 31;
				_Core.WriteMessageBegin(31);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadSingle();
			}
		}

		public virtual void SetHPBW(Single hpbw)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 57;
				_Core.WriteMessageBegin(57);
				_Core.WriteSingle(hpbw);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual Single GetHPBW()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 20;
				_Core.WriteMessageBegin(20);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadSingle();
			}
		}

		public virtual void SetIFBW(Single ifbw)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 58;
				_Core.WriteMessageBegin(58);
				_Core.WriteSingle(ifbw);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual Single GetIFBW()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 21;
				_Core.WriteMessageBegin(21);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadSingle();
			}
		}

		/// <summary>
		/// DateTimeT writes its own fields; GetBandwidthCalDate parses them into a new instance.
		/// </summary>
		public virtual void SetBandwidthCalDate(DateTimeT date)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 48;
				_Core.WriteMessageBegin(48);
				date.Write(this._Core);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual DateTimeT GetBandwidthCalDate()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 10;
				_Core.WriteMessageBegin(10);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return new DateTimeT().Read(this._Core);
			}
		}

		/// <summary>
		/// No arguments; the reply's bool is returned.
		/// </summary>
		public virtual Boolean BluetoothSync()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 5;
				_Core.WriteMessageBegin(5);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadBool();
			}
		}

		/// <summary>
		/// Wire order: role byte, frequency UInt64, verify bool, threshold UInt16 and startTicks
		/// UInt32; returns the UInt32 from the reply.
		/// </summary>
		public virtual UInt32 StartRFSync(SyncRole role, UInt64 frequency_Hz, Boolean verify, UInt16 threshold, UInt32 startTicks)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 84;
				_Core.WriteMessageBegin(84);
				_Core.WriteByte((byte)role);
				_Core.WriteUInt64(frequency_Hz);
				_Core.WriteBool(verify);
				_Core.WriteUInt16(threshold);
				_Core.WriteUInt32(startTicks);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// The byte is cast to the enum without a check.
		/// </summary>
		public virtual TransometerSyncState GetTransometerSyncState()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 43;
				_Core.WriteMessageBegin(43);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return (TransometerSyncState)_Core.ReadByte();
			}
		}

		/// <summary>
		/// The reply is a UInt16 count followed by that many bytes; the count is checked against 16
		/// before any element is read.
		/// </summary>
		public virtual byte[] GetSyncGUID()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 38;
				_Core.WriteMessageBegin(38);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				// A count of 0 yields an empty array.
				byte[] retVal1 = new byte[_Core.ReadUInt16()];
				if (retVal1.Length > 16) throw new Exception(string.Format("Received array length of {0} for retVal exceeds maximum size of 16", retVal1.Length));
				for (int i = 0; i < retVal1.Length; i++)
				{
					retVal1[i] = _Core.ReadByte();
				}
				return retVal1;
			}
		}

		/// <summary>
		/// The guid is sent with a UInt16 length prefix; up to 16 bytes are allowed, and an empty
		/// array sends only the prefix 0.
		/// </summary>
		public virtual void SetSyncGUID(byte[] guid)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 70;
				_Core.WriteMessageBegin(70);
				if (guid.Length > 16) throw new Exception(string.Format("Sent array length of {0} for guid exceeds maximum size of 16", guid.Length));
				_Core.WriteUInt16((UInt16)guid.Length);
				for (int i = 0; i < guid.Length; i++)
				{
					_Core.WriteByte(guid[i]);
				}
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual UInt32 GetSyncVerifyTicks()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 39;
				_Core.WriteMessageBegin(39);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// Returns the UInt32 the reply carries.
		/// </summary>
		public virtual UInt32 SyncGetTimer()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 87;
				_Core.WriteMessageBegin(87);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// A signed Int32, so the count can be negative; SyncSetTimer sends an unsigned UInt32
		/// instead.
		/// </summary>
		public virtual void SyncAdjustTimer(Int32 count)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 86;
				_Core.WriteMessageBegin(86);
				_Core.WriteInt32(count);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		public virtual void SyncSetTimer(UInt32 count)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 88;
				_Core.WriteMessageBegin(88);
				_Core.WriteUInt32(count);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		/// <summary>
		/// The conversion happens at the remote end: ticks go out and the UInt32 reply is returned.
		/// </summary>
		public virtual UInt32 TicksToMilliseconds(UInt32 ticks)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 92;
				_Core.WriteMessageBegin(92);
				_Core.WriteUInt32(ticks);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		/// <summary>
		/// Up to 250 UInt16 values after a UInt16 count, so a full array makes 2 + 500 = 502
		/// payload bytes.
		/// </summary>
		public virtual Boolean ThroughputTestSend(UInt16[] data)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 91;
				_Core.WriteMessageBegin(91);
				if (data.Length > 250) throw new Exception(string.Format("Sent array length of {0} for data exceeds maximum size of 250", data.Length));
				_Core.WriteUInt16((UInt16)data.Length);
				for (int i = 0; i < data.Length; i++)
				{
					_Core.WriteUInt16(data[i]);
				}
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				return _Core.ReadBool();
			}
		}

		/// <summary>
		/// Mirrors ThroughputTestSend: a count and then the values, with the same 250 limit checked
		/// before any value is read.
		/// </summary>
		public virtual UInt16[] ThroughputTestReceive()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 90;
				_Core.WriteMessageBegin(90);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
				UInt16[] retVal1 = new UInt16[_Core.ReadUInt16()];
				if (retVal1.Length > 250) throw new Exception(string.Format("Received array length of {0} for retVal exceeds maximum size of 250", retVal1.Length));
				for (int i = 0; i < retVal1.Length; i++)
				{
					retVal1[i] = _Core.ReadUInt16();
				}
				return retVal1;
			}
		}

    	/// <summary>
    	/// Id 1 with no body; like the other requests it returns once the matching reply arrives.
    	/// </summary>
    	public virtual void IssueReset()
        {
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = 1;
				_Core.WriteMessageBegin(1);
				_Core.WriteMessageEnd();

				_Event.WaitOne();

				CheckForErrors();
			}
		}

		       
		/// <summary>
		/// Raised by the core when the link closes. Marks the client closed, stores a
		/// ConnectionException with the core's message, clears the expected id and releases any
		/// waiter, whose second CheckForErrors then throws that exception. Requests made after that
		/// get "Connection closed".
		/// </summary>
		private void _Core_Closed(object sender, Mirotix.Platform.ProtoMan.ClosedEventArgs e)
		{
			_Closed = true;
			_Exception = new ConnectionException(e.Message);
			_ResponseID = -1;
			_Event.Set();

			// Subscribers are notified only after the waiter has been released.
			OnClosed(e); 
		}

		/// <summary>
		/// Raised by the core for each incoming message. It reads only the header, plus one code
		/// byte for an error reply, and leaves the payload for the caller it releases.
		/// </summary>
		private void _Core_MessageReceived()
		{
			// Snapshot, so the comparisons and the final compare-exchange all use the same value
			// even if _ResponseID changes meanwhile.
			int expected = _ResponseID;
			try
			{
				Byte messageID = _Core.ReadMessageBegin();
				// Id 0 marks an error reply while a request is pending, and its next byte is the
				// exception type. For example, while id 14 is expected, an id 0 message becomes a
				// ProtoManException built from its code byte.
				if ((expected != -1) && (messageID == 0))
				{
					_Exception = new ProtoManException((ProtoManException.ExceptionType)(_Core.ReadByte()));
				}
				else if (expected != messageID)
				{
					_Exception = new Exception(string.Format("Received message id {0}, expecting {1}", messageID, expected));
				}
			}
			catch (Exception e) 
			{
				// A read failure is also handed to the caller instead of escaping from the event.
				_Exception = e;
			}

			// Clearing the expected id before releasing the waiter means a late or duplicate reply
			// is reported as an unexpected message on the next request. Only the id that was
			// expected is cleared, and only its waiter released, so a stray message neither
			// releases nor clears a request sent meanwhile.
			if (expected != -1 && Interlocked.CompareExchange(ref _ResponseID, -1, expected) == expected)
			{
				_Event.Set();
			}
		}

		/// <summary>
		/// Called before and after each request. A stored exception takes precedence and is
		/// cleared, so it is thrown once; only when none is stored does a closed state throw
		/// ConnectionException("Connection closed").
		/// </summary>
		private void CheckForErrors()
		{
			Exception e = _Exception;
			_Exception = null;
			if (e != null) 
			{
				throw e;
			}

			if (_Closed) 
			{
				throw new ConnectionException("Connection closed");
			}
		}

		private void OnClosed(Mirotix.Platform.ProtoMan.ClosedEventArgs e)
		{
			// The delegate is copied first, so a handler removed on another thread between the
			// null check and the call cannot make the call fail.
			var local = this.Closed;
			if (local != null)
			{
				local(this, e);
			}
		}



    }
}
