/*
 * Serves one end of a request/reply protocol over a ProtoMan stream, decoding incoming requests
 * and encoding the matching replies. Initialise stores the stream, debug flag and optional logger;
 * Accept then builds a Core over a Link, hooks its MessageReceived and Closed events and starts
 * accepting with this side's VersionInfo. For each received message, the id selects a case that
 * reads that message's arguments from the Core on the receiving thread, then queues the matching
 * abstract handler on the thread pool with the decoded values. Each Return helper writes a reply
 * under the same message id as its request, and ProtoManException writes an exception message
 * carrying a type byte. Strings travel as NUL-terminated ASCII with fixed maximum lengths, and
 * arrays travel as a UInt16 count followed by the elements.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using VersionInfo = Mirotix.Platform.ProtoMan.VersionInfo;
using Stream = Mirotix.Platform.ProtoMan.Stream;
using ClosedEventArgs = Mirotix.Platform.ProtoMan.ClosedEventArgs;

using Logger = Mirotix.Platform.Logger;
using ConnectionException = Mirotix.Platform.ConnectionException;

namespace Gardezo.IVACore.ProtoMan
{
	/// <summary>
	/// Base for the serving side of the connection. A concrete subclass must override every
	/// abstract request method below, and it uses the protected Return helpers and
	/// ProtoManException to write results back through the shared Core.
	/// </summary>
	public abstract class Server
	{
		/// <summary>
		/// Null until Accept runs. Every Return helper, ProtoManException, IsOpen and Close
		/// dereference it, so none of them can be used before Accept.
		/// </summary>
		private Core _Core;
		/// <summary>
		/// Set only by Initialise. Accept refuses to start while it is null.
		/// </summary>
		private Stream _Stream;
		/// <summary>
		/// When true, Accept passes _Logger to the Link. When false, the Link gets null instead,
		/// whatever logger is configured.
		/// </summary>
		private Boolean _Debug;

		/// <summary>
		/// Request handlers, one per incoming message id. Each one is invoked from a thread-pool
		/// work item after its arguments have been read. Several handlers may therefore run at the
		/// same time and finish in a different order than their requests arrived. Implementations
		/// that share state need their own synchronisation, because nothing in this class takes a
		/// lock.
		/// </summary>
		protected abstract void A1_GetProgramPartition();
		/// <summary>
		/// Receives a FileData already filled by FileData.Read on the receiving thread. The result
		/// goes back as a Boolean through A2_SendDataReturn.
		/// </summary>
		protected abstract void A2_SendData(FileData data);
		/// <summary>
		/// Arguments arrive in wire order: section byte, then checksum, then length. The result
		/// goes back as a UInt64 through A3_VerifyDataReturn.
		/// </summary>
		protected abstract void A3_VerifyData(MemorySection section, UInt64 checksum, UInt64 iLength);
		protected abstract void Poll();
		protected abstract void DiagnosticsPoll();
		/// <summary>
		/// pnum holds at most 15 ASCII characters. Longer input is rejected while decoding, so this
		/// is never queued with it.
		/// </summary>
		protected abstract void SetPartNumber(String pnum);
		protected abstract void GetPartNumber();
		/// <summary>
		/// snum holds at most 5 ASCII characters, enforced by the decoder before this is queued.
		/// </summary>
		protected abstract void SetBuildStandard(String snum);
		protected abstract void GetBuildStandard();
		/// <summary>
		/// bs holds at most 12 ASCII characters, enforced by the decoder before this is queued.
		/// </summary>
		protected abstract void SetSerialNumber(String bs);
		protected abstract void GetSerialNumber();
		protected abstract void SetConfigVersions(ConfigurationVersions vers);
		protected abstract void GetConfigVersions();
		protected abstract void SetCalData(CalData calData);
		protected abstract void GetCalData();
		protected abstract void ClearAlarms();
		/// <summary>
		/// timeout_ms is read as a UInt16, so it ranges from 0 to 65535.
		/// </summary>
		protected abstract void Identify(UInt16 timeout_ms);
		protected abstract void GetEEPROMWriteCount();
		protected abstract void SetCommunicationMode(CommunicationMode mode);
		protected abstract void SetChargingMode(ChargingMode mode);
		protected abstract void GetPiconetClock();
		protected abstract void TurnOff();
		protected abstract void SetInstrumentState(InstrumentState state);
		protected abstract void GetInstrumentState();
		protected abstract void SetPowerMode(PowerMode mode);
		protected abstract void GetPowerMode();
		protected abstract void GetMeasurementMode();
		protected abstract void GetInstrumentStateDefinition(InstrumentState state);
		/// <summary>
		/// The state byte and the definition record are decoded in that order before this is
		/// queued.
		/// </summary>
		protected abstract void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinitions);
		protected abstract void GetFilterBankDefinition(Byte location);
		protected abstract void SetFilterBankDefinition(Byte location, FilterBankDefinition definition);
		protected abstract void GetSwitchState();
		protected abstract void SetSwitchState(SwitchState state);
		protected abstract void GetFilterBankSwitches();
		protected abstract void SetFilterBankSwitches(FilterBankSwitches switches);
		protected abstract void GetSixPortSwitches();
		protected abstract void SetSixPortSwitches(SixPortSwitches switches);
		protected abstract void GetEnableState();
		protected abstract void SetEnableState(EnableState state);
		protected abstract void GetLedState();
		protected abstract void SetLedState(LedState state);
		protected abstract void SetupCalibration(InstrumentState state, ADCParams adcParams);
		protected abstract void GetCalStorageSize();
		protected abstract void GetData(UInt32 offset);
		/// <summary>
		/// synthOp holds at most 2 entries and sweepRanges_Hz at most 8. Either array is empty when
		/// the sender wrote a count of 0.
		/// </summary>
		protected abstract void SetupSweep(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, UInt32 numberSweeps, LOInjectionSide injectionSide, UInt64 fixed_Hz);
		/// <summary>
		/// Arguments are passed in the exact order they are read from the message: the enable flag,
		/// then the high frequency, threshold and slope, then the low frequency, threshold and
		/// slope.
		/// </summary>
		protected abstract void SetupRxSwitching(Boolean rxSwitchingEnabled, UInt16 rxHighFreq_MHz, UInt16 rxHighThreshold, Single rxHighSlope, UInt16 rxLowFreq_MHz, UInt16 rxLowThreshold, Single rxLowSlope);
		protected abstract void SetupTransometerTx(UInt16 startOffset_ms, Byte pointDelay_ms);
		protected abstract void SetupTransometerRx(UInt32 start_ticks, UInt16 startOffset_ms, Byte pointDelay_ms, Single ifFilterOffset_kHz);
		protected abstract void StartMeasurement(MeasurementMode mode);
		protected abstract void StopMeasurement();
		protected abstract void GetSweepStatus();
		protected abstract void GetSweepData();
		protected abstract void GetRawADCValues();
		protected abstract void SetADCMode(ADC_Mode mode);
		protected abstract void GetADCMode();
		protected abstract void GetADCParams();
		protected abstract void SetADCParams(ADCParams adcParams);
		protected abstract void SynthPoll(Synth device);
		protected abstract void SetSynthFrequency(Synth device, UInt64 freq_Hz);
		protected abstract void SetSynthResolution(Synth device, UInt32 freq_Hz);
		protected abstract void SetSynthPower(Synth device, SynthPower power);
		protected abstract void SetSynthMode(Synth device, SynthMode mode);
		protected abstract void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm);
		protected abstract void SetSynthCorrectionPPM(Single ppm);
		protected abstract void GetSynthCorrectionPPM();
		protected abstract void GetSynthRegVal(Synth device, Byte reg);
		protected abstract void SetTransmitterFrequency(UInt64 frequency_Hz);
		protected abstract void GetTransmitterFrequency();
		protected abstract void SetReceiverFrequency(UInt64 frequency_Hz);
		protected abstract void GetReceiverFrequency();
		protected abstract void SetReceiverLOInjectionSide(LOInjectionSide side);
		protected abstract void GetReceiverLOInjectionSide();
		protected abstract void SetReceiverIFFilterFreqOffset(Single offset_kHz);
		protected abstract void GetReceiverIFFilterFreqOffset();
		protected abstract void SetHPBW(Single hpbw);
		protected abstract void GetHPBW();
		protected abstract void SetIFBW(Single ifbw);
		protected abstract void GetIFBW();
		protected abstract void SetBandwidthCalDate(DateTimeT date);
		protected abstract void GetBandwidthCalDate();
		protected abstract void BluetoothSync();
		protected abstract void StartRFSync(SyncRole role, UInt64 frequency_Hz, Boolean verify, UInt16 threshold, UInt32 startTicks);
		protected abstract void GetTransometerSyncState();
		protected abstract void GetSyncGUID();
		/// <summary>
		/// guid holds 0 to 16 bytes, sized by whatever count the sender wrote.
		/// </summary>
		protected abstract void SetSyncGUID(Byte[] guid);
		protected abstract void GetSyncVerifyTicks();
		protected abstract void SyncGetTimer();
		/// <summary>
		/// count is a signed Int32 here, unlike the UInt32 taken by SyncSetTimer, so it may be
		/// negative.
		/// </summary>
		protected abstract void SyncAdjustTimer(Int32 count);
		protected abstract void SyncSetTimer(UInt32 count);
		/// <summary>
		/// Like the other handlers it returns void. Its UInt32 result is sent separately through
		/// TicksToMillisecondsReturn.
		/// </summary>
		protected abstract void TicksToMilliseconds(UInt32 ticks);
		/// <summary>
		/// data holds at most 250 UInt16 values, enforced by the decoder.
		/// </summary>
		protected abstract void ThroughputTestSend(UInt16[] data);
		protected abstract void ThroughputTestReceive();
		protected abstract void IssueReset();

		/// <summary>
		/// Raised when the Core reports that the connection closed. This Server is the sender, and
		/// the Core's event arguments are passed on unchanged.
		/// </summary>
		public event EventHandler<ClosedEventArgs> Closed;

		public readonly VersionInfo VersionInfo = new VersionInfo("2;iVA;39;"+Assembly.GetExecutingAssembly().GetName().Version.ToString());


		/// <summary>
		/// Default logger, used until Initialise supplies a non-null replacement. It reaches the
		/// Link only when debugging is on.
		/// </summary>
		private Logger _Logger = new Logger((StreamWriter)null, true);



		/// <summary>
		/// Does nothing. The stream and settings come later through Initialise, which must run
		/// before Accept.
		/// </summary>
		public Server()
		{
		}



		/// <summary>
		/// Stores the transport and the debug settings without opening anything. A null logger
		/// keeps the default created at field initialisation rather than clearing it. The values
		/// are read only when Accept builds its Link, so later calls affect only a later Accept.
		/// </summary>
		internal void Initialise(Stream aStream, Boolean debug, Logger logger)
		{
			_Stream = aStream;
			_Debug = debug;
			if (logger != null)
				_Logger = logger;
		}

		public void Accept()
		{
			// Rejects Accept when Initialise was never called, or was called with a null stream.
			if (_Stream == null)
				throw new ConnectionException("No communications layer provided");

			// Each call builds a fresh Link and Core and replaces any earlier _Core reference. The
			// logger reaches the Link only in debug mode; otherwise the Link receives null.
			_Core = new Core(new Link(_Stream, _Debug ? _Logger : null));
			// Both handlers are attached before Core.Accept runs, so they are already in place if
			// the Core raises either event from within Accept.
			_Core.MessageReceived += _Core_MessageReceived;
			_Core.Closed += _Core_Closed;
			_Core.Accept(VersionInfo);
		}
		
		/// <summary>
		/// Requires Accept to have run. Before that, _Core is null and this throws
		/// NullReferenceException.
		/// </summary>
		public Boolean IsOpen() { return _Core.IsOpen(); }
		
		/// <summary>
		/// Same precondition as IsOpen: _Core is null before Accept.
		/// </summary>
		public void Close() { _Core.Close(); }





		/// <summary>
		/// Each Return helper frames one reply: WriteMessageBegin with the request's message id,
		/// then the payload, then WriteMessageEnd. The id is what ties a reply to its request type,
		/// so it must match the request being answered. This one carries a single byte.
		/// </summary>
		protected void A1_GetProgramPartitionReturn(Byte retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.A1_GetProgramPartition);
			_Core.WriteByte(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The Boolean is written with WriteBool. Its encoding is left to the Core.
		/// </summary>
		protected void A2_SendDataReturn(Boolean retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.A2_SendData);
			_Core.WriteBool(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The checksum result is written as a full UInt64.
		/// </summary>
		protected void A3_VerifyDataReturn(UInt64 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.A3_VerifyData);
			_Core.WriteUInt64(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Composite results serialise themselves by calling Write on the shared Core, so the
		/// payload layout is defined by the Info type rather than here.
		/// </summary>
		protected void PollReturn(Info retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.Poll);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Same self-serialising pattern as PollReturn, using DiagnosticsInfo's own Write.
		/// </summary>
		protected void DiagnosticsPollReturn(DiagnosticsInfo retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.DiagnosticsPoll);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Acknowledgement only: the reply carries the message id and no payload. Every
		/// parameterless Return helper below follows this same two-call pattern.
		/// </summary>
		protected void SetPartNumberReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetPartNumber);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Sends a NUL-terminated ASCII string of at most 15 characters, matching the limit that
		/// the SetPartNumber case enforces on input.
		/// </summary>
		protected void GetPartNumberReturn(String retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetPartNumber);
			// ASCII encoding turns characters outside ASCII into '?', and a null retVal makes
			// GetBytes throw. For example, "AB12" becomes the bytes 41 42 31 32.
			Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(retVal);
			// The limit counts encoded bytes, not including the terminator, so the payload is 1 to
			// 16 bytes.
			if (bytes.Length > 15)
			{
				throw new Exception("Sent string length of " + bytes.Length + " for retVal exceeds maximum size of 15");
			}
			for (Int32 ii = 0; ii < bytes.Length; ++ii)
			{
				_Core.WriteByte(bytes[ii]);
			}
			// The 0 terminator lets a reader stop without a length prefix, the same form the
			// SetPartNumber case decodes. An empty string goes out as the single byte 0.
			_Core.WriteByte((Byte)0);
			_Core.WriteMessageEnd();
		}

		protected void SetBuildStandardReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetBuildStandard);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Same string encoding as GetPartNumberReturn with a limit of 5 characters, so the payload
		/// is at most 6 bytes including the terminator.
		/// </summary>
		protected void GetBuildStandardReturn(String retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetBuildStandard);
			Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(retVal);
			if (bytes.Length > 5)
			{
				throw new Exception("Sent string length of " + bytes.Length + " for retVal exceeds maximum size of 5");
			}
			for (Int32 ii = 0; ii < bytes.Length; ++ii)
			{
				_Core.WriteByte(bytes[ii]);
			}
			_Core.WriteByte((Byte)0);
			_Core.WriteMessageEnd();
		}

		protected void SetSerialNumberReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSerialNumber);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Same string encoding with a limit of 12 characters, so the payload is at most 13 bytes
		/// including the terminator.
		/// </summary>
		protected void GetSerialNumberReturn(String retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSerialNumber);
			Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(retVal);
			if (bytes.Length > 12)
			{
				throw new Exception("Sent string length of " + bytes.Length + " for retVal exceeds maximum size of 12");
			}
			for (Int32 ii = 0; ii < bytes.Length; ++ii)
			{
				_Core.WriteByte(bytes[ii]);
			}
			_Core.WriteByte((Byte)0);
			_Core.WriteMessageEnd();
		}

		protected void SetConfigVersionsReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetConfigVersions);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// ConfigurationVersions writes its own fields, the same type the SetConfigVersions case
		/// reads with Read.
		/// </summary>
		protected void GetConfigVersionsReturn(ConfigurationVersions retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetConfigVersions);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetCalDataReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetCalData);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// CalData writes its own fields, mirroring the Read used in the SetCalData case.
		/// </summary>
		protected void GetCalDataReturn(CalData retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetCalData);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void ClearAlarmsReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.ClearAlarms);
			_Core.WriteMessageEnd();
		}

		protected void IdentifyReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.Identify);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The write count is sent as a UInt32.
		/// </summary>
		protected void GetEEPROMWriteCountReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetEEPROMWriteCount);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetCommunicationModeReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetCommunicationMode);
			_Core.WriteMessageEnd();
		}

		protected void SetChargingModeReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetChargingMode);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// ClockEventDataT writes its own fields to the Core.
		/// </summary>
		protected void GetPiconetClockReturn(ClockEventDataT retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetPiconetClock);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void TurnOffReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.TurnOff);
			_Core.WriteMessageEnd();
		}

		protected void SetInstrumentStateReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetInstrumentState);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Enum results are cast to Byte and sent as one byte. This mirrors the single-byte
		/// ReadByte casts used for enums in the receive handler.
		/// </summary>
		protected void GetInstrumentStateReturn(InstrumentState retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetInstrumentState);
			_Core.WriteByte((Byte)retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetPowerModeReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetPowerMode);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Sent as one byte, like the other enum replies.
		/// </summary>
		protected void GetPowerModeReturn(PowerMode retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetPowerMode);
			_Core.WriteByte((Byte)retVal);
			_Core.WriteMessageEnd();
		}

		protected void GetMeasurementModeReturn(MeasurementMode retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetMeasurementMode);
			_Core.WriteByte((Byte)retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// InstrumentStateDefinition writes its own fields, the same type the
		/// SetInstrumentStateDefinition case reads after its state byte.
		/// </summary>
		protected void GetInstrumentStateDefinitionReturn(InstrumentStateDefinition retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetInstrumentStateDefinition);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetInstrumentStateDefinitionReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetInstrumentStateDefinition);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// FilterBankDefinition writes its own fields. The location that was requested is not
		/// echoed back.
		/// </summary>
		protected void GetFilterBankDefinitionReturn(FilterBankDefinition retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetFilterBankDefinition);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetFilterBankDefinitionReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetFilterBankDefinition);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// SwitchState is a composite here, written with its own Write rather than as a single
		/// byte.
		/// </summary>
		protected void GetSwitchStateReturn(SwitchState retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSwitchState);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetSwitchStateReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSwitchState);
			_Core.WriteMessageEnd();
		}

		protected void GetFilterBankSwitchesReturn(FilterBankSwitches retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetFilterBankSwitches);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetFilterBankSwitchesReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetFilterBankSwitches);
			_Core.WriteMessageEnd();
		}

		protected void GetSixPortSwitchesReturn(SixPortSwitches retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSixPortSwitches);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetSixPortSwitchesReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSixPortSwitches);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// EnableState is written by its own Write, like the other switch and LED state types.
		/// </summary>
		protected void GetEnableStateReturn(EnableState retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetEnableState);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetEnableStateReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetEnableState);
			_Core.WriteMessageEnd();
		}

		protected void GetLedStateReturn(LedState retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetLedState);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetLedStateReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetLedState);
			_Core.WriteMessageEnd();
		}

		protected void SetupCalibrationReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetupCalibration);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The storage size is sent as a UInt32.
		/// </summary>
		protected void GetCalStorageSizeReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetCalStorageSize);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Writes the same FileData type that the A2_SendData case decodes, with its layout defined
		/// by FileData.
		/// </summary>
		protected void GetDataReturn(FileData retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetData);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetupSweepReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetupSweep);
			_Core.WriteMessageEnd();
		}

		protected void SetupRxSwitchingReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetupRxSwitching);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Unlike the other setup replies, this one carries a UInt32 result instead of being a bare
		/// acknowledgement.
		/// </summary>
		protected void SetupTransometerTxReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.SetupTransometerTx);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetupTransometerRxReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetupTransometerRx);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The Boolean result of starting is sent with WriteBool; StopMeasurementReturn below has
		/// the same shape.
		/// </summary>
		protected void StartMeasurementReturn(Boolean retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.StartMeasurement);
			_Core.WriteBool(retVal);
			_Core.WriteMessageEnd();
		}

		protected void StopMeasurementReturn(Boolean retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.StopMeasurement);
			_Core.WriteBool(retVal);
			_Core.WriteMessageEnd();
		}

		protected void GetSweepStatusReturn(SweepStatus retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSweepStatus);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// PortSweepData writes its own fields, so the size of this reply depends on that type.
		/// </summary>
		protected void GetSweepDataReturn(PortSweepData retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSweepData);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void GetRawADCValuesReturn(RawADCValues retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetRawADCValues);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetADCModeReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetADCMode);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Sent as one byte, like the other enum replies.
		/// </summary>
		protected void GetADCModeReturn(ADC_Mode retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetADCMode);
			_Core.WriteByte((Byte)retVal);
			_Core.WriteMessageEnd();
		}

		protected void GetADCParamsReturn(ADCParams retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetADCParams);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetADCParamsReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetADCParams);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// SynthInfo writes its own fields. The device that was polled is not echoed back.
		/// </summary>
		protected void SynthPollReturn(SynthInfo retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.SynthPoll);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void SetSynthFrequencyReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSynthFrequency);
			_Core.WriteMessageEnd();
		}

		protected void SetSynthResolutionReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSynthResolution);
			_Core.WriteMessageEnd();
		}

		protected void SetSynthPowerReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSynthPower);
			_Core.WriteMessageEnd();
		}

		protected void SetSynthModeReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSynthMode);
			_Core.WriteMessageEnd();
		}

		protected void SetSynthAlgorithmReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSynthAlgorithm);
			_Core.WriteMessageEnd();
		}

		protected void SetSynthCorrectionPPMReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSynthCorrectionPPM);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The correction is sent as a Single, the same width the SetSynthCorrectionPPM case reads.
		/// </summary>
		protected void GetSynthCorrectionPPMReturn(Single retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSynthCorrectionPPM);
			_Core.WriteSingle(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The register value is sent as a UInt32 even though the register index arrived as a
		/// single byte.
		/// </summary>
		protected void GetSynthRegValReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSynthRegVal);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetTransmitterFrequencyReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetTransmitterFrequency);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Frequencies are sent as UInt64 hertz values, matching the width read by
		/// SetTransmitterFrequency.
		/// </summary>
		protected void GetTransmitterFrequencyReturn(UInt64 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetTransmitterFrequency);
			_Core.WriteUInt64(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetReceiverFrequencyReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetReceiverFrequency);
			_Core.WriteMessageEnd();
		}

		protected void GetReceiverFrequencyReturn(UInt64 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetReceiverFrequency);
			_Core.WriteUInt64(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetReceiverLOInjectionSideReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetReceiverLOInjectionSide);
			_Core.WriteMessageEnd();
		}

		protected void GetReceiverLOInjectionSideReturn(LOInjectionSide retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetReceiverLOInjectionSide);
			_Core.WriteByte((Byte)retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetReceiverIFFilterFreqOffsetReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetReceiverIFFilterFreqOffset);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The offset is sent as a Single, matching the ReadSingle in the
		/// SetReceiverIFFilterFreqOffset case.
		/// </summary>
		protected void GetReceiverIFFilterFreqOffsetReturn(Single retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetReceiverIFFilterFreqOffset);
			_Core.WriteSingle(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetHPBWReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetHPBW);
			_Core.WriteMessageEnd();
		}

		protected void GetHPBWReturn(Single retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetHPBW);
			_Core.WriteSingle(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetIFBWReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetIFBW);
			_Core.WriteMessageEnd();
		}

		protected void GetIFBWReturn(Single retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetIFBW);
			_Core.WriteSingle(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SetBandwidthCalDateReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetBandwidthCalDate);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// DateTimeT writes its own fields, mirroring the Read used in the SetBandwidthCalDate
		/// case.
		/// </summary>
		protected void GetBandwidthCalDateReturn(DateTimeT retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetBandwidthCalDate);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		protected void BluetoothSyncReturn(Boolean retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.BluetoothSync);
			_Core.WriteBool(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The RF sync result is a UInt32 rather than a Boolean.
		/// </summary>
		protected void StartRFSyncReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.StartRFSync);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The sync state enum is sent as one byte.
		/// </summary>
		protected void GetTransometerSyncStateReturn(TransometerSyncState retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetTransometerSyncState);
			_Core.WriteByte((Byte)retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Arrays are sent as a UInt16 element count followed by the elements, here 0 to 16 single
		/// bytes. A null retVal throws at the Length check.
		/// </summary>
		protected void GetSyncGUIDReturn(Byte[] retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSyncGUID);
			if (retVal.Length > 16)
			{
				throw new Exception("Sent array length of " + retVal.Length + " for retVal exceeds maximum size of 16");
			}
			// The cast cannot overflow, because the length was just capped at 16.
			_Core.WriteUInt16((UInt16)retVal.Length);
			for (Int32 ii = 0; ii < retVal.Length; ++ii)
			{
				_Core.WriteByte(retVal[ii]);
			}
			_Core.WriteMessageEnd();
		}

		protected void SetSyncGUIDReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SetSyncGUID);
			_Core.WriteMessageEnd();
		}

		protected void GetSyncVerifyTicksReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.GetSyncVerifyTicks);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SyncGetTimerReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.SyncGetTimer);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		protected void SyncAdjustTimerReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SyncAdjustTimer);
			_Core.WriteMessageEnd();
		}

		protected void SyncSetTimerReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.SyncSetTimer);
			_Core.WriteMessageEnd();
		}

		protected void TicksToMillisecondsReturn(UInt32 retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.TicksToMilliseconds);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// The result of the send test is sent with WriteBool.
		/// </summary>
		protected void ThroughputTestSendReturn(Boolean retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.ThroughputTestSend);
			_Core.WriteBool(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Uses the same count-then-elements layout as GetSyncGUIDReturn, but each element is
		/// written as a UInt16 and at most 250 are allowed.
		/// </summary>
		protected void ThroughputTestReceiveReturn(UInt16[] retVal)
		{
			_Core.WriteMessageBegin((Byte)Message.ThroughputTestReceive);
			if (retVal.Length > 250)
			{
				throw new Exception("Sent array length of " + retVal.Length + " for retVal exceeds maximum size of 250");
			}
			// The cast is within range, since the length is at most 250.
			_Core.WriteUInt16((UInt16)retVal.Length);
			for (Int32 ii = 0; ii < retVal.Length; ++ii)
			{
				_Core.WriteUInt16 (retVal[ii]);
			}
			_Core.WriteMessageEnd();
		}

		protected void IssueResetReturn()
		{
			_Core.WriteMessageBegin((Byte)Message.IssueReset);
			_Core.WriteMessageEnd();
		}



		/// <summary>
		/// Reports a failure in place of a normal reply. The message id is Message.exception rather
		/// than the id of the failed request, and the exception type follows as one byte.
		/// </summary>
		protected void ProtoManException(ProtoManException.ExceptionType type)
		{
			_Core.WriteMessageBegin((Byte)Message.exception);
			_Core.WriteByte((Byte)type);
			_Core.WriteMessageEnd();
		}



		/// <summary>
		/// Runs each time the Core signals an incoming message. It reads the id, decodes that
		/// message's arguments synchronously, queues the matching handler and then calls
		/// ReadMessageEnd. All reads happen here, between ReadMessageBegin and ReadMessageEnd. The
		/// queued delegates capture only already-decoded locals and never read from the Core.
		/// </summary>
		private void _Core_MessageReceived()
		{
			Byte msgId = _Core.ReadMessageBegin();
			// An id with no matching case reads nothing more and goes straight to ReadMessageEnd,
			// so unknown messages are dropped and nothing is written back.
			switch (msgId)
			{
				case (Byte)Message.A1_GetProgramPartition:
				{
					// QueueUserWorkItem returns at once, so a slow handler does not hold up
					// decoding of the next message. Whatever the handler writes back is written
					// from the pool thread.
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							A1_GetProgramPartition();
						})
					);
					break;
				}

				case (Byte)Message.A2_SendData:
				{
					// FileData.Read fills a new instance from the Core and returns it. This
					// finishes before the work item is queued.
					FileData data = (new FileData()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							A2_SendData(data);
						})
					);
					break;
				}

				case (Byte)Message.A3_VerifyData:
				{
					// The read order matters: section byte, then checksum, then length, matching
					// the A3_VerifyData parameters. The byte is cast straight to MemorySection, so
					// an undefined value passes through as an unnamed enum value.
					MemorySection section = (MemorySection)_Core.ReadByte ();
					UInt64 checksum = _Core.ReadUInt64();
					UInt64 iLength = _Core.ReadUInt64();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							A3_VerifyData(section, checksum, iLength);
						})
					);
					break;
				}

				case (Byte)Message.Poll:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							Poll();
						})
					);
					break;
				}

				case (Byte)Message.DiagnosticsPoll:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							DiagnosticsPoll();
						})
					);
					break;
				}

				case (Byte)Message.SetPartNumber:
				{
					// The braces give each case its own scope, which is what lets several cases
					// declare locals with the same name, such as mode, state or device.
					String pnum;
					{
						// The buffer is one byte longer than the 15-character limit, leaving room
						// for the terminator. Bytes are read one at a time until a 0 arrives or
						// the buffer fills. The 0 itself is stored but not counted in ii, so "AB"
						// followed by 0 leaves ii at 2.
						Byte[] bytes = new Byte[16];
						Int32 ii = 0;
						while ((ii < bytes.Length) && ((bytes[ii] = _Core.ReadByte ()) != 0))
						{
							++ii;
						}
						// ii equals the buffer length only when 16 non-zero bytes arrived with no
						// terminator. Fifteen characters plus the 0 stop with ii at 15 and pass.
						// The throw leaves the handler before ReadMessageEnd, and nothing is
						// queued.
						if (ii == bytes.Length)
						{
							throw new Exception("Received string length for pnum exceeds maximum size of 15");
						}
						// Only the ii bytes before the terminator are decoded. Bytes above 127
						// decode as '?' under ASCII.
						pnum = System.Text.Encoding.ASCII.GetString(bytes, 0, ii);
					}
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetPartNumber(pnum);
						})
					);
					break;
				}

				case (Byte)Message.GetPartNumber:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetPartNumber();
						})
					);
					break;
				}

				case (Byte)Message.SetBuildStandard:
				{
					String snum;
					{
						// Same decoding as SetPartNumber, but the 6-byte buffer allows up to 5
						// characters; a sixth non-zero byte triggers the throw.
						Byte[] bytes = new Byte[6];
						Int32 ii = 0;
						while ((ii < bytes.Length) && ((bytes[ii] = _Core.ReadByte ()) != 0))
						{
							++ii;
						}
						if (ii == bytes.Length)
						{
							throw new Exception("Received string length for snum exceeds maximum size of 5");
						}
						snum = System.Text.Encoding.ASCII.GetString(bytes, 0, ii);
					}
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetBuildStandard(snum);
						})
					);
					break;
				}

				case (Byte)Message.GetBuildStandard:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetBuildStandard();
						})
					);
					break;
				}

				case (Byte)Message.SetSerialNumber:
				{
					String bs;
					{
						// Same decoding with a 13-byte buffer, allowing up to 12 characters before
						// the terminator.
						Byte[] bytes = new Byte[13];
						Int32 ii = 0;
						while ((ii < bytes.Length) && ((bytes[ii] = _Core.ReadByte ()) != 0))
						{
							++ii;
						}
						if (ii == bytes.Length)
						{
							throw new Exception("Received string length for bs exceeds maximum size of 12");
						}
						bs = System.Text.Encoding.ASCII.GetString(bytes, 0, ii);
					}
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSerialNumber(bs);
						})
					);
					break;
				}

				case (Byte)Message.GetSerialNumber:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSerialNumber();
						})
					);
					break;
				}

				case (Byte)Message.SetConfigVersions:
				{
					// ConfigurationVersions.Read consumes its fields from the Core before the
					// handler is queued.
					ConfigurationVersions vers = (new ConfigurationVersions()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetConfigVersions(vers);
						})
					);
					break;
				}

				case (Byte)Message.GetConfigVersions:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetConfigVersions();
						})
					);
					break;
				}

				case (Byte)Message.SetCalData:
				{
					// CalData is decoded in full here, so its size is defined by CalData.Read.
					CalData calData = (new CalData()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetCalData(calData);
						})
					);
					break;
				}

				case (Byte)Message.GetCalData:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetCalData();
						})
					);
					break;
				}

				case (Byte)Message.ClearAlarms:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							ClearAlarms();
						})
					);
					break;
				}

				case (Byte)Message.Identify:
				{
					// The timeout is read before queuing, so the delegate captures a plain value
					// rather than touching the Core later.
					UInt16 timeout_ms = _Core.ReadUInt16();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							Identify(timeout_ms);
						})
					);
					break;
				}

				case (Byte)Message.GetEEPROMWriteCount:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetEEPROMWriteCount();
						})
					);
					break;
				}

				case (Byte)Message.SetCommunicationMode:
				{
					// Enum arguments are single bytes cast without range checks. Validating the
					// value is left to the handler.
					CommunicationMode mode = (CommunicationMode)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetCommunicationMode(mode);
						})
					);
					break;
				}

				case (Byte)Message.SetChargingMode:
				{
					ChargingMode mode = (ChargingMode)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetChargingMode(mode);
						})
					);
					break;
				}

				case (Byte)Message.GetPiconetClock:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetPiconetClock();
						})
					);
					break;
				}

				case (Byte)Message.TurnOff:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							TurnOff();
						})
					);
					break;
				}

				case (Byte)Message.SetInstrumentState:
				{
					// The state byte is cast directly to InstrumentState, as in the other
					// enum-taking cases.
					InstrumentState state = (InstrumentState)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetInstrumentState(state);
						})
					);
					break;
				}

				case (Byte)Message.GetInstrumentState:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetInstrumentState();
						})
					);
					break;
				}

				case (Byte)Message.SetPowerMode:
				{
					PowerMode mode = (PowerMode)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetPowerMode(mode);
						})
					);
					break;
				}

				case (Byte)Message.GetPowerMode:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetPowerMode();
						})
					);
					break;
				}

				case (Byte)Message.GetMeasurementMode:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetMeasurementMode();
						})
					);
					break;
				}

				case (Byte)Message.GetInstrumentStateDefinition:
				{
					InstrumentState state = (InstrumentState)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetInstrumentStateDefinition(state);
						})
					);
					break;
				}

				case (Byte)Message.SetInstrumentStateDefinition:
				{
					// The state byte comes before the definition record. Swapping these reads
					// would misparse the record.
					InstrumentState state = (InstrumentState)_Core.ReadByte ();
					InstrumentStateDefinition stateDefinitions = (new InstrumentStateDefinition()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetInstrumentStateDefinition(state, stateDefinitions);
						})
					);
					break;
				}

				case (Byte)Message.GetFilterBankDefinition:
				{
					// The location is a raw byte and is not range-checked here.
					Byte location = _Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetFilterBankDefinition(location);
						})
					);
					break;
				}

				case (Byte)Message.SetFilterBankDefinition:
				{
					// Location byte first, then the FilterBankDefinition record, in parameter
					// order.
					Byte location = _Core.ReadByte ();
					FilterBankDefinition definition = (new FilterBankDefinition()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetFilterBankDefinition(location, definition);
						})
					);
					break;
				}

				case (Byte)Message.GetSwitchState:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSwitchState();
						})
					);
					break;
				}

				case (Byte)Message.SetSwitchState:
				{
					// SwitchState is read as a record, the same shape GetSwitchStateReturn writes.
					SwitchState state = (new SwitchState()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSwitchState(state);
						})
					);
					break;
				}

				case (Byte)Message.GetFilterBankSwitches:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetFilterBankSwitches();
						})
					);
					break;
				}

				case (Byte)Message.SetFilterBankSwitches:
				{
					FilterBankSwitches switches = (new FilterBankSwitches()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetFilterBankSwitches(switches);
						})
					);
					break;
				}

				case (Byte)Message.GetSixPortSwitches:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSixPortSwitches();
						})
					);
					break;
				}

				case (Byte)Message.SetSixPortSwitches:
				{
					SixPortSwitches switches = (new SixPortSwitches()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSixPortSwitches(switches);
						})
					);
					break;
				}

				case (Byte)Message.GetEnableState:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetEnableState();
						})
					);
					break;
				}

				case (Byte)Message.SetEnableState:
				{
					EnableState state = (new EnableState()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetEnableState(state);
						})
					);
					break;
				}

				case (Byte)Message.GetLedState:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetLedState();
						})
					);
					break;
				}

				case (Byte)Message.SetLedState:
				{
					LedState state = (new LedState()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetLedState(state);
						})
					);
					break;
				}

				case (Byte)Message.SetupCalibration:
				{
					// The state byte precedes the ADCParams record, in parameter order.
					InstrumentState state = (InstrumentState)_Core.ReadByte ();
					ADCParams adcParams = (new ADCParams()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetupCalibration(state, adcParams);
						})
					);
					break;
				}

				case (Byte)Message.GetCalStorageSize:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetCalStorageSize();
						})
					);
					break;
				}

				case (Byte)Message.GetData:
				{
					// The offset is a UInt32, passed to GetData unchanged.
					UInt32 offset = _Core.ReadUInt32();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetData(offset);
						})
					);
					break;
				}

				case (Byte)Message.SetupSweep:
				{
					// Wire order for a sweep: state byte, synthOp count and bytes, range count and
					// Range records, then numberSweeps, injection side byte and fixed_Hz.
					InstrumentState state = (InstrumentState)_Core.ReadByte ();
					// The count is read as a UInt16 and used directly as the array size. Any count
					// above 2 is then rejected, and 0 yields an empty array with no elements read.
					SynthOperation[] synthOp = new SynthOperation[_Core.ReadUInt16 ()];
					if (synthOp.Length > 2)
					{
						throw new Exception("Received array length of " + synthOp.Length + " for synthOp exceeds maximum size of 2");
					}
					for (Int32 jj = 0; jj < synthOp.Length; ++jj)
					{
						synthOp[jj] = (SynthOperation)_Core.ReadByte ();
					}
					// The second array follows the first immediately. Each Range is read by its
					// own Read, with at most 8 allowed.
					Range[] sweepRanges_Hz = new Range[_Core.ReadUInt16 ()];
					if (sweepRanges_Hz.Length > 8)
					{
						throw new Exception("Received array length of " + sweepRanges_Hz.Length + " for sweepRanges_Hz exceeds maximum size of 8");
					}
					for (Int32 jj = 0; jj < sweepRanges_Hz.Length; ++jj)
					{
						sweepRanges_Hz[jj] = (new Range()).Read (_Core);
					}
					// Where these fields sit depends on the array counts. For example, with 1
					// synth op and 2 ranges, numberSweeps follows the state byte, a count, 1 byte,
					// a count and two Range records.
					UInt32 numberSweeps = _Core.ReadUInt32();
					LOInjectionSide injectionSide = (LOInjectionSide)_Core.ReadByte ();
					UInt64 fixed_Hz = _Core.ReadUInt64();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetupSweep(state, synthOp, sweepRanges_Hz, numberSweeps, injectionSide, fixed_Hz);
						})
					);
					break;
				}

				case (Byte)Message.SetupRxSwitching:
				{
					// Reads follow the parameter order exactly: a flag, then frequency, threshold
					// and slope for the high side, then the same three for the low side.
					Boolean rxSwitchingEnabled = _Core.ReadBool();
					UInt16 rxHighFreq_MHz = _Core.ReadUInt16();
					UInt16 rxHighThreshold = _Core.ReadUInt16();
					Single rxHighSlope = _Core.ReadSingle();
					UInt16 rxLowFreq_MHz = _Core.ReadUInt16();
					UInt16 rxLowThreshold = _Core.ReadUInt16();
					Single rxLowSlope = _Core.ReadSingle();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetupRxSwitching(rxSwitchingEnabled, rxHighFreq_MHz, rxHighThreshold, rxHighSlope, rxLowFreq_MHz, rxLowThreshold, rxLowSlope);
						})
					);
					break;
				}

				case (Byte)Message.SetupTransometerTx:
				{
					// Two-field layout: a UInt16 offset followed by a single-byte point delay.
					UInt16 startOffset_ms = _Core.ReadUInt16();
					Byte pointDelay_ms = _Core.ReadByte();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetupTransometerTx(startOffset_ms, pointDelay_ms);
						})
					);
					break;
				}

				case (Byte)Message.SetupTransometerRx:
				{
					// Start ticks, offset, delay and filter offset are read in parameter order
					// with widths 32, 16, 8 and a Single.
					UInt32 start_ticks = _Core.ReadUInt32();
					UInt16 startOffset_ms = _Core.ReadUInt16();
					Byte pointDelay_ms = _Core.ReadByte();
					Single ifFilterOffset_kHz = _Core.ReadSingle();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetupTransometerRx(start_ticks, startOffset_ms, pointDelay_ms, ifFilterOffset_kHz);
						})
					);
					break;
				}

				case (Byte)Message.StartMeasurement:
				{
					// The mode byte is cast to MeasurementMode without validation.
					MeasurementMode mode = (MeasurementMode)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							StartMeasurement(mode);
						})
					);
					break;
				}

				case (Byte)Message.StopMeasurement:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							StopMeasurement();
						})
					);
					break;
				}

				case (Byte)Message.GetSweepStatus:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSweepStatus();
						})
					);
					break;
				}

				case (Byte)Message.GetSweepData:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSweepData();
						})
					);
					break;
				}

				case (Byte)Message.GetRawADCValues:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetRawADCValues();
						})
					);
					break;
				}

				case (Byte)Message.SetADCMode:
				{
					ADC_Mode mode = (ADC_Mode)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetADCMode(mode);
						})
					);
					break;
				}

				case (Byte)Message.GetADCMode:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetADCMode();
						})
					);
					break;
				}

				case (Byte)Message.GetADCParams:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetADCParams();
						})
					);
					break;
				}

				case (Byte)Message.SetADCParams:
				{
					// ADCParams is decoded in full here, the same type that GetADCParamsReturn
					// writes.
					ADCParams adcParams = (new ADCParams()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetADCParams(adcParams);
						})
					);
					break;
				}

				case (Byte)Message.SynthPoll:
				{
					// Cases that address a synth read the device byte first, followed by any value
					// of their own.
					Synth device = (Synth)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SynthPoll(device);
						})
					);
					break;
				}

				case (Byte)Message.SetSynthFrequency:
				{
					Synth device = (Synth)_Core.ReadByte ();
					UInt64 freq_Hz = _Core.ReadUInt64();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSynthFrequency(device, freq_Hz);
						})
					);
					break;
				}

				case (Byte)Message.SetSynthResolution:
				{
					Synth device = (Synth)_Core.ReadByte ();
					// Resolution is read as a UInt32, unlike the UInt64 in SetSynthFrequency. Each
					// read must match the width the sender wrote.
					UInt32 freq_Hz = _Core.ReadUInt32();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSynthResolution(device, freq_Hz);
						})
					);
					break;
				}

				case (Byte)Message.SetSynthPower:
				{
					Synth device = (Synth)_Core.ReadByte ();
					// Two consecutive bytes: the device, then the power enum.
					SynthPower power = (SynthPower)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSynthPower(device, power);
						})
					);
					break;
				}

				case (Byte)Message.SetSynthMode:
				{
					Synth device = (Synth)_Core.ReadByte ();
					SynthMode mode = (SynthMode)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSynthMode(device, mode);
						})
					);
					break;
				}

				case (Byte)Message.SetSynthAlgorithm:
				{
					Synth device = (Synth)_Core.ReadByte ();
					SynthAlgorithm algorithm = (SynthAlgorithm)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSynthAlgorithm(device, algorithm);
						})
					);
					break;
				}

				case (Byte)Message.SetSynthCorrectionPPM:
				{
					// The correction is a single Single, with no device byte.
					Single ppm = _Core.ReadSingle();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSynthCorrectionPPM(ppm);
						})
					);
					break;
				}

				case (Byte)Message.GetSynthCorrectionPPM:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSynthCorrectionPPM();
						})
					);
					break;
				}

				case (Byte)Message.GetSynthRegVal:
				{
					Synth device = (Synth)_Core.ReadByte ();
					// The register index is a raw byte after the device byte.
					Byte reg = _Core.ReadByte();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSynthRegVal(device, reg);
						})
					);
					break;
				}

				case (Byte)Message.SetTransmitterFrequency:
				{
					// The frequency is read as a UInt64 in hertz, the same width
					// GetTransmitterFrequencyReturn sends.
					UInt64 frequency_Hz = _Core.ReadUInt64();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetTransmitterFrequency(frequency_Hz);
						})
					);
					break;
				}

				case (Byte)Message.GetTransmitterFrequency:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetTransmitterFrequency();
						})
					);
					break;
				}

				case (Byte)Message.SetReceiverFrequency:
				{
					UInt64 frequency_Hz = _Core.ReadUInt64();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetReceiverFrequency(frequency_Hz);
						})
					);
					break;
				}

				case (Byte)Message.GetReceiverFrequency:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetReceiverFrequency();
						})
					);
					break;
				}

				case (Byte)Message.SetReceiverLOInjectionSide:
				{
					// The side is a single byte, the same encoding SetupSweep uses for its
					// injection side.
					LOInjectionSide side = (LOInjectionSide)_Core.ReadByte ();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetReceiverLOInjectionSide(side);
						})
					);
					break;
				}

				case (Byte)Message.GetReceiverLOInjectionSide:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetReceiverLOInjectionSide();
						})
					);
					break;
				}

				case (Byte)Message.SetReceiverIFFilterFreqOffset:
				{
					// The offset is read as a Single.
					Single offset_kHz = _Core.ReadSingle();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetReceiverIFFilterFreqOffset(offset_kHz);
						})
					);
					break;
				}

				case (Byte)Message.GetReceiverIFFilterFreqOffset:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetReceiverIFFilterFreqOffset();
						})
					);
					break;
				}

				case (Byte)Message.SetHPBW:
				{
					// The value is read as a Single and passed through unchanged.
					Single hpbw = _Core.ReadSingle();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetHPBW(hpbw);
						})
					);
					break;
				}

				case (Byte)Message.GetHPBW:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetHPBW();
						})
					);
					break;
				}

				case (Byte)Message.SetIFBW:
				{
					Single ifbw = _Core.ReadSingle();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetIFBW(ifbw);
						})
					);
					break;
				}

				case (Byte)Message.GetIFBW:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetIFBW();
						})
					);
					break;
				}

				case (Byte)Message.SetBandwidthCalDate:
				{
					// DateTimeT.Read consumes the whole date record before queuing.
					DateTimeT date = (new DateTimeT()).Read (_Core);
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetBandwidthCalDate(date);
						})
					);
					break;
				}

				case (Byte)Message.GetBandwidthCalDate:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetBandwidthCalDate();
						})
					);
					break;
				}

				case (Byte)Message.BluetoothSync:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							BluetoothSync();
						})
					);
					break;
				}

				case (Byte)Message.StartRFSync:
				{
					// Order: role byte, UInt64 frequency, verify flag, UInt16 threshold, UInt32
					// start ticks, matching the StartRFSync parameters.
					SyncRole role = (SyncRole)_Core.ReadByte ();
					UInt64 frequency_Hz = _Core.ReadUInt64();
					Boolean verify = _Core.ReadBool();
					UInt16 threshold = _Core.ReadUInt16();
					UInt32 startTicks = _Core.ReadUInt32();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							StartRFSync(role, frequency_Hz, verify, threshold, startTicks);
						})
					);
					break;
				}

				case (Byte)Message.GetTransometerSyncState:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetTransometerSyncState();
						})
					);
					break;
				}

				case (Byte)Message.GetSyncGUID:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSyncGUID();
						})
					);
					break;
				}

				case (Byte)Message.SetSyncGUID:
				{
					// Decoding mirrors GetSyncGUIDReturn: a UInt16 count, then that many bytes.
					// Counts above 16 are rejected, and 0 gives an empty array.
					Byte[] guid = new Byte[_Core.ReadUInt16 ()];
					if (guid.Length > 16)
					{
						throw new Exception("Received array length of " + guid.Length + " for guid exceeds maximum size of 16");
					}
					for (Int32 jj = 0; jj < guid.Length; ++jj)
					{
						guid[jj] = _Core.ReadByte ();
					}
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SetSyncGUID(guid);
						})
					);
					break;
				}

				case (Byte)Message.GetSyncVerifyTicks:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							GetSyncVerifyTicks();
						})
					);
					break;
				}

				case (Byte)Message.SyncGetTimer:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SyncGetTimer();
						})
					);
					break;
				}

				case (Byte)Message.SyncAdjustTimer:
				{
					// Read with ReadInt32, so negative adjustments come through intact.
					Int32 count = _Core.ReadInt32();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SyncAdjustTimer(count);
						})
					);
					break;
				}

				case (Byte)Message.SyncSetTimer:
				{
					// Read as an unsigned UInt32, unlike the signed count in SyncAdjustTimer.
					UInt32 count = _Core.ReadUInt32();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							SyncSetTimer(count);
						})
					);
					break;
				}

				case (Byte)Message.TicksToMilliseconds:
				{
					// The tick count is read as a UInt32 and converted by the handler.
					UInt32 ticks = _Core.ReadUInt32();
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							TicksToMilliseconds(ticks);
						})
					);
					break;
				}

				case (Byte)Message.ThroughputTestSend:
				{
					// Same count-then-elements layout as SetSyncGUID, but with UInt16 elements and
					// a limit of 250.
					UInt16[] data = new UInt16[_Core.ReadUInt16 ()];
					if (data.Length > 250)
					{
						throw new Exception("Received array length of " + data.Length + " for data exceeds maximum size of 250");
					}
					for (Int32 jj = 0; jj < data.Length; ++jj)
					{
						data[jj] = _Core.ReadUInt16();
					}
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							ThroughputTestSend(data);
						})
					);
					break;
				}

				case (Byte)Message.ThroughputTestReceive:
				{
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							ThroughputTestReceive();
						})
					);
					break;
				}

				case (Byte)Message.IssueReset:
				{
					// Reset is queued like every other request, so the handler may start before or
					// after ReadMessageEnd below runs.
					ThreadPool.QueueUserWorkItem(
						new WaitCallback(delegate(Object stateInfo) {
							IssueReset();
						})
					);
					break;
				}

			}
			// Closes the read side of the current message for recognised and unrecognised ids
			// alike. It is skipped only when a decode step above throws.
			_Core.ReadMessageEnd();
		}


		/// <summary>
		/// Forwards the Core's Closed event to subscribers of this Server's Closed event, with this
		/// Server as sender.
		/// </summary>
		private void _Core_Closed(Object sender, ClosedEventArgs e)
		{
			// Copying the delegate to a local means a subscriber removed on another thread between
			// the null check and the call cannot cause a NullReferenceException.
			EventHandler<ClosedEventArgs> nonNullClosed = Closed;
			if (nonNullClosed != null)
				nonNullClosed(this, e);
		}
	}
}
