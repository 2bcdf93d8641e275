/*
 * Defines the payload structures moved through Core: each class holds public fields and pairs an
 * internal Read, which fills them from successive Core reads and returns the same instance, with a
 * Write that emits the same fields in the same order. Composite types such as DiagnosticsInfo,
 * PortSweepData and InstrumentStateDefinition build their parts with new X().Read on the shared
 * Core, so a parent's layout is each child's layout spliced in where it is called. Strings travel
 * as zero-terminated ASCII, with maximum lengths checked on both sides. Read and Write must keep
 * matching order for a round trip to reproduce the fields.
 */
using System;
using System.IO;
using System.Text;

namespace Gardezo.IVACore.ProtoMan
{

    #region Various Structures

    /// <summary>
    /// Fields go on the wire in declaration order, day, month and year and then second, minute and
    /// hour, so seconds come before minutes; no range checks are made, so a month of 0 or 13 passes
    /// through unchanged.
    /// </summary>
    public class DateTimeT
    {

        public byte Day;
        public byte Month;
        public ushort Year;
        public byte Second;
        public byte Minute;
        public byte Hour;

        #region Serialisation

        internal DateTimeT Read(Core _Core)
        {
            this.Day = _Core.ReadByte();
            this.Month = _Core.ReadByte();
            this.Year = _Core.ReadUInt16();
            this.Second = _Core.ReadByte();
            this.Minute = _Core.ReadByte();
            this.Hour = _Core.ReadByte();
            return this;
        }

        /// <summary>
        /// Mirrors Read field for field; swapping any two lines here breaks the round trip, and it
        /// also shifts CalData, which embeds this layout.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteByte(this.Day);
            _Core.WriteByte(this.Month);
            _Core.WriteUInt16(this.Year);
            _Core.WriteByte(this.Second);
            _Core.WriteByte(this.Minute);
            _Core.WriteByte(this.Hour);
        }

        #endregion

    }


    /// <summary>
    /// Holds seven sample slots and a parallel seven-entry channel list; the count byte is stored
    /// as read and is not compared with the array length, so all seven slots are always
    /// transferred.
    /// </summary>
    public class RawADCValues
    {

        /// <summary>
        /// The array reference is fixed, but Read overwrites its elements in place, so code holding
        /// this array sees the newly read values.
        /// </summary>
        public readonly ushort[] Values = new ushort[7];
        public readonly ADC_Channel[]  ValuesUpdatedChannelList = new ADC_Channel[7];
        public byte ValuesUpdatedChannelListCount;
        public uint SampleNumber;

        #region Serialisation

        internal RawADCValues Read(Core _Core)
        {
            for (int idx = 0; idx < 7; ++idx) this.Values[idx] = _Core.ReadUInt16();
            // Casting a byte to ADC_Channel does not validate it, so a code with no named member
            // is stored as is.
            for (int idx = 0; idx < 7; ++idx) this.ValuesUpdatedChannelList[idx] = (ADC_Channel)_Core.ReadByte();
            this.ValuesUpdatedChannelListCount = _Core.ReadByte();
            this.SampleNumber = _Core.ReadUInt32();
            return this;
        }


        /// <summary>
        /// Writes every slot of both arrays whatever ValuesUpdatedChannelListCount holds, then the
        /// count and the sample number.
        /// </summary>
        internal void Write(Core _Core)
        {
            for (int idx = 0; idx < 7; ++idx) _Core.WriteUInt16(this.Values[idx]);
            for (int idx = 0; idx < 7; ++idx) _Core.WriteByte((byte)this.ValuesUpdatedChannelList[idx]);
            _Core.WriteByte(this.ValuesUpdatedChannelListCount);
            _Core.WriteUInt32(this.SampleNumber);
        }

        #endregion

    }


    /// <summary>
    /// Two single-byte parameters in declaration order, with no range checks on either.
    /// </summary>
    public class ADCParams
    {

        public byte AverageFactor;
        public byte DelaySamples;

        #region Serialisation

        internal ADCParams Read(Core _Core)
        {
            this.AverageFactor = _Core.ReadByte();
            this.DelaySamples = _Core.ReadByte();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteByte(this.AverageFactor);
            _Core.WriteByte(this.DelaySamples);
        }

        #endregion

    }


    /// <summary>
    /// Mode, algorithm and power are single-byte enum codes, and Frequency_Hz is the one field read
    /// with ReadUInt64, so frequencies beyond the uint range are representable.
    /// </summary>
    public class SynthInfo
    {

        public SynthMode Mode;
        public SynthAlgorithm Algorithm;
        public ulong Frequency_Hz;
        public uint Resolution_Hz;
        public SynthPower Power;
        public bool Lock;

        #region Serialisation

        internal SynthInfo Read(Core _Core)
        {
            // These enum casts keep unknown codes as raw numbers instead of rejecting them.
            this.Mode = (SynthMode)_Core.ReadByte();
            this.Algorithm = (SynthAlgorithm)_Core.ReadByte();
            this.Frequency_Hz = _Core.ReadUInt64();
            this.Resolution_Hz = _Core.ReadUInt32();
            this.Power = (SynthPower)_Core.ReadByte();
            this.Lock = _Core.ReadBool();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteByte((byte)this.Mode);
            _Core.WriteByte((byte)this.Algorithm);
            _Core.WriteUInt64(this.Frequency_Hz);
            _Core.WriteUInt32(this.Resolution_Hz);
            _Core.WriteByte((byte)this.Power);
            _Core.WriteBool(this.Lock);
        }

        #endregion

    }


    /// <summary>
    /// Start and Stop use 64-bit reads and Step a 32-bit read; nothing here checks that Start is
    /// not above Stop or that Step is nonzero.
    /// </summary>
    public class Range
    {

        public ulong Start;
        public ulong Stop;
        public uint Step;

        #region Serialisation

        internal Range Read(Core _Core)
        {
            this.Start = _Core.ReadUInt64();
            this.Stop = _Core.ReadUInt64();
            this.Step = _Core.ReadUInt32();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteUInt64(this.Start);
            _Core.WriteUInt64(this.Stop);
            _Core.WriteUInt32(this.Step);
        }

        #endregion

    }


    /// <summary>
    /// Ten flags sent as consecutive bool reads or writes in declaration order; inserting or
    /// reordering a field shifts every later flag and also shifts DiagnosticsInfo and
    /// InstrumentStateDefinition, which embed this layout.
    /// </summary>
    public class EnableState
    {

        public bool Synth1CE;
        public bool Synth2CE;
        public bool Master5V3En;
        public bool Master3V6En;
        public bool External3V6En;
        public bool RelayEn;
        public bool DownConvEN;
        public bool RxLNA_EN;
        public bool SixPortLNA_EN;
        public bool DriverAmp_EN;

        #region Serialisation

        /// <summary>
        /// Read and Write list the flags in identical order; keep them in step when editing either.
        /// </summary>
        internal EnableState Read(Core _Core)
        {
            this.Synth1CE = _Core.ReadBool();
            this.Synth2CE = _Core.ReadBool();
            this.Master5V3En = _Core.ReadBool();
            this.Master3V6En = _Core.ReadBool();
            this.External3V6En = _Core.ReadBool();
            this.RelayEn = _Core.ReadBool();
            this.DownConvEN = _Core.ReadBool();
            this.RxLNA_EN = _Core.ReadBool();
            this.SixPortLNA_EN = _Core.ReadBool();
            this.DriverAmp_EN = _Core.ReadBool();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteBool(this.Synth1CE);
            _Core.WriteBool(this.Synth2CE);
            _Core.WriteBool(this.Master5V3En);
            _Core.WriteBool(this.Master3V6En);
            _Core.WriteBool(this.External3V6En);
            _Core.WriteBool(this.RelayEn);
            _Core.WriteBool(this.DownConvEN);
            _Core.WriteBool(this.RxLNA_EN);
            _Core.WriteBool(this.SixPortLNA_EN);
            _Core.WriteBool(this.DriverAmp_EN);
        }

        #endregion

    }


    /// <summary>
    /// Five flags in declaration order; DiagnosticsInfo and InstrumentStateDefinition embed this
    /// layout, so its order is part of theirs.
    /// </summary>
    public class SwitchState
    {

        public bool RxSwitch1A;
        public bool RxSwitch1B;
        public bool RxSwitch2A;
        public bool RxSwitch2B;
        public bool RxSwitch3;

        #region Serialisation

        internal SwitchState Read(Core _Core)
        {
            this.RxSwitch1A = _Core.ReadBool();
            this.RxSwitch1B = _Core.ReadBool();
            this.RxSwitch2A = _Core.ReadBool();
            this.RxSwitch2B = _Core.ReadBool();
            this.RxSwitch3 = _Core.ReadBool();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteBool(this.RxSwitch1A);
            _Core.WriteBool(this.RxSwitch1B);
            _Core.WriteBool(this.RxSwitch2A);
            _Core.WriteBool(this.RxSwitch2B);
            _Core.WriteBool(this.RxSwitch3);
        }

        #endregion

    }


    /// <summary>
    /// Two flags embedded by DiagnosticsInfo and FilterBankDefinition, so changing them moves the
    /// fields that follow in both.
    /// </summary>
    public class FilterBankSwitches
    {

        public bool FiltBankSwitchA;
        public bool FiltBankSwitchB;

        #region Serialisation

        internal FilterBankSwitches Read(Core _Core)
        {
            this.FiltBankSwitchA = _Core.ReadBool();
            this.FiltBankSwitchB = _Core.ReadBool();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteBool(this.FiltBankSwitchA);
            _Core.WriteBool(this.FiltBankSwitchB);
        }

        #endregion

    }


    /// <summary>
    /// Three flags in declaration order, embedded by DiagnosticsInfo as its last part.
    /// </summary>
    public class SixPortSwitches
    {

        public bool SPRSwitch1;
        public bool SPRSwitch2;
        public bool SPRSwitch3;

        #region Serialisation

        internal SixPortSwitches Read(Core _Core)
        {
            this.SPRSwitch1 = _Core.ReadBool();
            this.SPRSwitch2 = _Core.ReadBool();
            this.SPRSwitch3 = _Core.ReadBool();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteBool(this.SPRSwitch1);
            _Core.WriteBool(this.SPRSwitch2);
            _Core.WriteBool(this.SPRSwitch3);
        }

        #endregion

    }

    #endregion



    #region Diagnostics Data

    /// <summary>
    /// Reads five sub-structures in a fixed order, creating each one fresh.
    /// </summary>
    public class DiagnosticsInfo
    {

        public RawADCValues     ADCValues;
        public EnableState      HWEnableState;
        public SwitchState      HWSwitchState;
        public FilterBankSwitches   FBSwitchState;
        public SixPortSwitches  SPRSwitchState;

        #region Serialisation

        internal DiagnosticsInfo Read(Core _Core)
        {
            // Each new instance replaces the old one, so a reference to a previous sub-object
            // keeps the old values, unlike the readonly arrays inside RawADCValues, which are
            // refilled in place.
            this.ADCValues = (new RawADCValues()).Read(_Core);
            this.HWEnableState = (new EnableState()).Read(_Core);
            this.HWSwitchState = (new SwitchState()).Read(_Core);
            this.FBSwitchState = (new FilterBankSwitches()).Read(_Core);
            this.SPRSwitchState = (new SixPortSwitches()).Read(_Core);
            return this;
        }

        /// <summary>
        /// Needs all five parts non-null, for example after Read; a null one throws
        /// NullReferenceException partway through, once earlier parts are written.
        /// </summary>
        internal void Write(Core _Core)
        {
            this.ADCValues.Write(_Core);
            this.HWEnableState.Write(_Core);
            this.HWSwitchState.Write(_Core);
            this.FBSwitchState.Write(_Core);
            this.SPRSwitchState.Write(_Core);
        }

        #endregion

    }

    #endregion


    #region Data Polling

    /// <summary>
    /// Two flags, transmitted in declaration order.
    /// </summary>
    public class LedState
    {

        public bool TxLED;
        public bool RxLED;

        #region Serialisation

        internal LedState Read(Core _Core)
        {
            this.TxLED = _Core.ReadBool();
            this.RxLED = _Core.ReadBool();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteBool(this.TxLED);
            _Core.WriteBool(this.RxLED);
        }

        #endregion

    }


    /// <summary>
    /// Declaration order differs from wire order: Read and Write start with SweepIteration and
    /// DataRange before the 208 data words, so the method bodies, not the field list, define the
    /// layout.
    /// </summary>
    public class PortSweepData
    {

        /// <summary>
        /// All 208 slots are transferred every time; Length is stored as read and is not compared
        /// with this array's size.
        /// </summary>
        public readonly ushort[] Data = new ushort[208];

        public uint SweepIteration;

        public Range DataRange;

        public ADC_Mode Mode;

        /// <summary>
        /// Always transferred in full as 26 raw bytes; this class does not interpret them.
        /// </summary>
        public readonly byte[] InjectionSide = new byte[26];

        public byte Length;

        public bool Complete;

        public byte SweepRangeIndex;

        public uint SweepDataStartTime_ms;
        public uint SweepDataDuration_ms;
        public byte Alarms;

        public bool PollDataUpdated;
        public bool OutOfSync;

        public InstrumentState State;

        #region Serialisation

        /// <summary>
        /// DataRange is a fresh Range on each Read, while Data and InjectionSide keep their array
        /// objects and are refilled in place.
        /// </summary>
        internal PortSweepData Read(Core _Core)
        {
            this.SweepIteration = _Core.ReadUInt32();
            this.DataRange = (new Range()).Read(_Core);
            for (int idx = 0; idx < 208; ++idx) this.Data[idx] = _Core.ReadUInt16();
            this.Mode = (ADC_Mode)_Core.ReadByte();
            for (int idx = 0; idx < 26; ++idx) this.InjectionSide[idx] = _Core.ReadByte();
            this.Length = _Core.ReadByte();
            this.Complete = _Core.ReadBool();
            this.SweepRangeIndex = _Core.ReadByte();
            this.SweepDataStartTime_ms = _Core.ReadUInt32();
            this.SweepDataDuration_ms = _Core.ReadUInt32();
            this.Alarms = _Core.ReadByte();
            this.PollDataUpdated = _Core.ReadBool();
            this.OutOfSync = _Core.ReadBool();
            // The cast to InstrumentState does not validate the byte.
            this.State = (InstrumentState)_Core.ReadByte();
            return this;
        }

        /// <summary>
        /// DataRange must be non-null; on an instance that was never read, Write throws
        /// NullReferenceException after writing SweepIteration.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(this.SweepIteration);
            this.DataRange.Write(_Core);
            for (int idx = 0; idx < 208; ++idx) _Core.WriteUInt16(this.Data[idx]);
            _Core.WriteByte((byte)this.Mode);
            for (int idx = 0; idx < 26; ++idx) _Core.WriteByte(this.InjectionSide[idx]);
            _Core.WriteByte(this.Length);
            _Core.WriteBool(this.Complete);
            _Core.WriteByte(this.SweepRangeIndex);
            _Core.WriteUInt32(this.SweepDataStartTime_ms);
            _Core.WriteUInt32(this.SweepDataDuration_ms);
            _Core.WriteByte(this.Alarms);
            _Core.WriteBool(this.PollDataUpdated);
            _Core.WriteBool(this.OutOfSync);
            _Core.WriteByte((byte)this.State);
        }

        #endregion

    }

    #endregion


    #region Sweep Info

    /// <summary>
    /// Two enum bytes, a pause flag and a queue count; the casts keep unknown codes as numeric enum
    /// values.
    /// </summary>
    public class SweepStatus
    {

        public SweepState State;
        public SweepError Error;
        public bool Paused;
        public byte QueueLength;

        #region Serialisation

        internal SweepStatus Read(Core _Core)
        {
            this.State = (SweepState)_Core.ReadByte();
            this.Error = (SweepError)_Core.ReadByte();
            this.Paused = _Core.ReadBool();
            this.QueueLength = _Core.ReadByte();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteByte((byte)this.State);
            _Core.WriteByte((byte)this.Error);
            _Core.WriteBool(this.Paused);
            _Core.WriteByte(this.QueueLength);
        }

        #endregion

    }

    #endregion


    #region Data File Calibration Data

    /// <summary>
    /// Date is emitted inline by DateTimeT before Size and FileFormatID, so a change to DateTimeT's
    /// layout moves both of them.
    /// </summary>
    public class CalData
    {

        public DateTimeT Date;
        public uint Size;
        public ushort FileFormatID;

        #region Serialisation

        internal CalData Read(Core _Core)
        {
            this.Date = (new DateTimeT()).Read(_Core);
            this.Size = _Core.ReadUInt32();
            this.FileFormatID = _Core.ReadUInt16();
            return this;
        }

        /// <summary>
        /// Date must be non-null, since its Write is called before the scalar fields.
        /// </summary>
        internal void Write(Core _Core)
        {
            this.Date.Write(_Core);
            _Core.WriteUInt32(this.Size);
            _Core.WriteUInt16(this.FileFormatID);
        }

        #endregion

    }

    #endregion



    #region Instruments

    #region Instrument Type Info

    /// <summary>
    /// Reuses the EnableState and SwitchState layouts, then adds one byte per synth mode slot, the
    /// ADC mode byte and a flag.
    /// </summary>
    public class InstrumentStateDefinition
    {

        public EnableState      EnableState;
        public SwitchState      SwitchState;
        /// <summary>
        /// Two-slot readonly array; Read refills slot 0 and then slot 1, so slot 0 holds the first
        /// mode byte on the wire.
        /// </summary>
        public readonly SynthMode[]   SynthMode = new SynthMode[2];
        public ADC_Mode         ADCMode;
        public bool             ADCModeExtras;

        #region Serialisation

        internal InstrumentStateDefinition Read(Core _Core)
        {
            this.EnableState = (new EnableState()).Read(_Core);
            this.SwitchState = (new SwitchState()).Read(_Core);
            for (int idx = 0; idx < 2; ++idx) this.SynthMode[idx] = (SynthMode)_Core.ReadByte();
            this.ADCMode = (ADC_Mode)_Core.ReadByte();
            this.ADCModeExtras = _Core.ReadBool();
            return this;
        }

        /// <summary>
        /// EnableState and SwitchState must be non-null before calling this.
        /// </summary>
        internal void Write(Core _Core)
        {
            this.EnableState.Write(_Core);
            this.SwitchState.Write(_Core);
            for (int idx = 0; idx < 2; ++idx) _Core.WriteByte((byte)this.SynthMode[idx]);
            _Core.WriteByte((byte)this.ADCMode);
            _Core.WriteBool(this.ADCModeExtras);
        }

        #endregion

    }


    /// <summary>
    /// The range limits are 32-bit kHz values, unlike Range, which uses 64-bit Start and Stop;
    /// nothing here checks that the minimum is not above the maximum.
    /// </summary>
    public class FilterBankDefinition
    {

        public uint RangeMin_kHz;
        public uint RangeMax_kHz;
        public FilterBankSwitches SwitchState;
        public SynthPower Power;

        #region Serialisation

        internal FilterBankDefinition Read(Core _Core)
        {
            this.RangeMin_kHz = _Core.ReadUInt32();
            this.RangeMax_kHz = _Core.ReadUInt32();
            this.SwitchState = (new FilterBankSwitches()).Read(_Core);
            this.Power = (SynthPower)_Core.ReadByte();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(this.RangeMin_kHz);
            _Core.WriteUInt32(this.RangeMax_kHz);
            this.SwitchState.Write(_Core);
            _Core.WriteByte((byte)this.Power);
        }

        #endregion

    }

    #endregion

    #endregion



    #region Firmware Version Data

    /// <summary>
    /// Three version strings, each carried as at most five ASCII bytes and a zero terminator.
    /// </summary>
    public class ConfigurationVersions
    {

        public string Core;
        public string State;
        public string Calibration;

        #region Serialisation

        internal ConfigurationVersions Read(Core _Core)
        {
	        // Standard String
	        byte[] CoreBytes = new byte[6];
	        // The buffer is 6 bytes, five characters plus a terminator. The loop stores each byte
	        // and stops at the first zero without counting it, so the count equals the string
	        // length; for example, bytes 'V','1',0 give a count of 2, and the next field starts
	        // right after the zero.
	        int CoreByteOutCount = 0;
	        while ( CoreByteOutCount < CoreBytes.Length && ( CoreBytes[CoreByteOutCount] = _Core.ReadByte() ) != 0 ) CoreByteOutCount ++;
	        // A count equal to the buffer length means six non-zero bytes arrived with no
	        // terminator, so the method throws and reports the limit as length minus one, that is
	        // 5.
	        if ( CoreByteOutCount == CoreBytes.Length )             throw new Exception(String.Format( "Received string length for Core exceeds maximum size of {0}", CoreBytes.Length - 1 ));
	        // .NET's ASCII decoding turns any byte above 127 into '?', and an empty string arrives
	        // as a lone zero byte.
	        this.Core = System.Text.Encoding.ASCII.GetString(CoreBytes, 0, CoreByteOutCount);
	        // Standard String
	        byte[] StateBytes = new byte[6];
	        // Same scheme as for Core, with a six-byte buffer and five characters at most.
	        int StateByteOutCount = 0;
	        while ( StateByteOutCount < StateBytes.Length && ( StateBytes[StateByteOutCount] = _Core.ReadByte() ) != 0 ) StateByteOutCount ++;
	        if ( StateByteOutCount == StateBytes.Length )             throw new Exception(String.Format( "Received string length for State exceeds maximum size of {0}", StateBytes.Length - 1 ));
	        this.State = System.Text.Encoding.ASCII.GetString(StateBytes, 0, StateByteOutCount);
	        // Standard String
	        byte[] CalibrationBytes = new byte[6];
	        // Same scheme again; Calibration is the last field, so a missing terminator here still
	        // throws before the method returns.
	        int CalibrationByteOutCount = 0;
	        while ( CalibrationByteOutCount < CalibrationBytes.Length && ( CalibrationBytes[CalibrationByteOutCount] = _Core.ReadByte() ) != 0 ) CalibrationByteOutCount ++;
	        if ( CalibrationByteOutCount == CalibrationBytes.Length )             throw new Exception(String.Format( "Received string length for Calibration exceeds maximum size of {0}", CalibrationBytes.Length - 1 ));
	        this.Calibration = System.Text.Encoding.ASCII.GetString(CalibrationBytes, 0, CalibrationByteOutCount);
            return this;
        }

        /// <summary>
        /// Each string must be non-null, because Encoding.GetBytes throws ArgumentNullException on
        /// null; characters outside ASCII are encoded as one '?' byte each, so the length check
        /// counts them.
        /// </summary>
        internal void Write(Core _Core)
        {
	        // Standard String
	        byte[] CoreBytes = System.Text.Encoding.ASCII.GetBytes(this.Core);
	        // This check runs before any byte of this field is written, but if State or
	        // Calibration fails, the earlier fields are already out.
	        if ( CoreBytes.Length > 5 )             throw new Exception(String.Format( "Sent string length of {0} for Core exceeds maximum size of {1}", CoreBytes.Length, 5 ));
	        for ( int CoreByteInCount = 0; CoreByteInCount < CoreBytes.Length; ++ CoreByteInCount ) _Core.WriteByte(CoreBytes[CoreByteInCount]);
	        // The terminator is always written, so an empty string goes out as a single zero byte,
	        // which Read accepts.
	        _Core.WriteByte(0);
	        // Standard String
	        byte[] StateBytes = System.Text.Encoding.ASCII.GetBytes(this.State);
	        if ( StateBytes.Length > 5 )             throw new Exception(String.Format( "Sent string length of {0} for State exceeds maximum size of {1}", StateBytes.Length, 5 ));
	        for ( int StateByteInCount = 0; StateByteInCount < StateBytes.Length; ++ StateByteInCount ) _Core.WriteByte(StateBytes[StateByteInCount]);
	        _Core.WriteByte(0);
	        // Standard String
	        byte[] CalibrationBytes = System.Text.Encoding.ASCII.GetBytes(this.Calibration);
	        if ( CalibrationBytes.Length > 5 )             throw new Exception(String.Format( "Sent string length of {0} for Calibration exceeds maximum size of {1}", CalibrationBytes.Length, 5 ));
	        for ( int CalibrationByteInCount = 0; CalibrationByteInCount < CalibrationBytes.Length; ++ CalibrationByteInCount ) _Core.WriteByte(CalibrationBytes[CalibrationByteInCount]);
	        _Core.WriteByte(0);
        }

        #endregion

    }


    /// <summary>
    /// The serial number uses the same zero-terminated ASCII scheme with a 14-byte buffer, 13
    /// characters plus a terminator, followed by a signed tick offset, a 32-bit period and a
    /// single-precision offset.
    /// </summary>
    public class TransometerInfo
    {

        public string SerialNumber;
        public sbyte ClockOffsetTicks;
        public uint ClockOffsetPeriod_ms;
        public float ReceiverOffset_kHz;

        #region Serialisation

        internal TransometerInfo Read(Core _Core)
        {
	        // Standard String
	        byte[] SerialNumberBytes = new byte[14];
	        // The loop stops at the first zero, so ClockOffsetTicks is read from the byte right
	        // after the terminator.
	        int SerialNumberByteOutCount = 0;
	        while ( SerialNumberByteOutCount < SerialNumberBytes.Length && ( SerialNumberBytes[SerialNumberByteOutCount] = _Core.ReadByte() ) != 0 ) SerialNumberByteOutCount ++;
	        if ( SerialNumberByteOutCount == SerialNumberBytes.Length )             throw new Exception(String.Format( "Received string length for SerialNumber exceeds maximum size of {0}", SerialNumberBytes.Length - 1 ));
	        this.SerialNumber = System.Text.Encoding.ASCII.GetString(SerialNumberBytes, 0, SerialNumberByteOutCount);
	        // Read with ReadSByte, so negative offsets survive the round trip.
	        this.ClockOffsetTicks = _Core.ReadSByte();
	        this.ClockOffsetPeriod_ms = _Core.ReadUInt32();
	        this.ReceiverOffset_kHz = _Core.ReadSingle();
            return this;
        }

        internal void Write(Core _Core)
        {
	        // Standard String
	        byte[] SerialNumberBytes = System.Text.Encoding.ASCII.GetBytes(this.SerialNumber);
	        // The limit of 13 is one less than the read buffer, so any string that passes here
	        // fits Read's limit.
	        if ( SerialNumberBytes.Length > 13 )             throw new Exception(String.Format( "Sent string length of {0} for SerialNumber exceeds maximum size of {1}", SerialNumberBytes.Length, 13 ));
	        for ( int SerialNumberByteInCount = 0; SerialNumberByteInCount < SerialNumberBytes.Length; ++ SerialNumberByteInCount ) _Core.WriteByte(SerialNumberBytes[SerialNumberByteInCount]);
	        _Core.WriteByte(0);
	        _Core.WriteSByte(this.ClockOffsetTicks);
	        _Core.WriteUInt32(this.ClockOffsetPeriod_ms);
	        _Core.WriteSingle(this.ReceiverOffset_kHz);
        }

        #endregion

    }

    #endregion



    #region Synchronization Information

    /// <summary>
    /// Structure for Clock Synchronization events
    /// </summary>
    public class ClockEventDataT
    {
	    /// <summary>
	    /// Clock value stored on transometer (ticks)
	    /// </summary>
        public uint PiconetValue;
	    /// <summary>
	    /// Clock value estimated by central unit (ticks)
	    /// </summary>
        public uint EstClockValue;
	    /// <summary>
	    /// Number of ticks after which the packet was sending was finished.
	    /// </summary>
        public uint SendTicks;
	    /// <summary>
	    /// Number of ticks after which the packet has been fully received by central unit
	    /// </summary>
        public uint ReceiveTicks;
	    /// <summary>
	    /// Round trip time to send the packet and receive full confirmation
	    /// </summary>
        public uint RoundTrip;

        #region Serialisation

        /// <summary>
        /// Five unsigned 32-bit values read in declaration order, with no checks between them.
        /// </summary>
        internal ClockEventDataT Read(Core _Core)
        {
	        this.PiconetValue = _Core.ReadUInt32();
	        this.EstClockValue = _Core.ReadUInt32();
	        this.SendTicks = _Core.ReadUInt32();
	        this.ReceiveTicks = _Core.ReadUInt32();
	        this.RoundTrip = _Core.ReadUInt32();
            return this;
        }

        /// <summary>
        /// Mirrors Read exactly, so the five fields round-trip in the same order.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(this.PiconetValue);
            _Core.WriteUInt32(this.EstClockValue);
            _Core.WriteUInt32(this.SendTicks);
            _Core.WriteUInt32(this.ReceiveTicks);
            _Core.WriteUInt32(this.RoundTrip);
        }

        #endregion
    }
    #endregion
}
