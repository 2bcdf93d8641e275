// Stands in for the instrument's side of the ProtoMan link: the iVA firmware that answers a Client.
// It keeps the state the firmware keeps (identity, configuration versions, calibration storage,
// instrument and synth settings, the sync timer) and runs sweeps over a device under test given as
// raw ADC readings by frequency. Its sync timer counts tenths of a millisecond, as the core's
// transometers (AbstractTransometer) take the units' timers to, and its transometer sync state is
// always Idle. Firmware update, the Bluetooth clock, synth register reads, transometer sweep setup,
// RF sync and sync verification get the protocol's error reply.
// Open it through the "simulated" stream factory:
//     var device = ProtoManFactory.CreateServer<ProtoManDevice>("Stream=simulated;Host=<name>");
//     Task.Run(() => device.Accept());   // Accept waits for the client
// It lives with the tests because it subclasses Server, which is in the core library.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Gardezo.IVACore.ProtoMan;
using ErrorType = Gardezo.IVACore.ProtoMan.ProtoManException.ExceptionType;
using Range = Gardezo.IVACore.ProtoMan.Range;

namespace IVAApp.Tests.DeviceStandIn
{
    /// <summary>
    /// Handlers run the protocol commands against the fields below, while StartMeasurement starts a
    /// background thread (RunSweeps) that fills a queue of sweep sections. m_lock guards whatever
    /// both sides touch. Most plain get/set handlers read or write their field without it.
    /// </summary>
    public class ProtoManDevice : Server
    {
        /// <summary>
        /// Values per sweep section: the 208 words of PortSweepData, four ports a point.
        /// </summary>
        private const int SECTION_WORDS = 208;
        /// <summary>
        /// Sync timer ticks per millisecond: AbstractTransometer's TICKS_PER_MS, which is private to it.
        /// </summary>
        private const double TICKS_PER_MS = 10;

        /// <summary>
        /// Guards Dut, the memory sections, the calibration descriptor, the state and filter bank
        /// definitions, the synths and the sweep queue and flags. RunSweeps and the handlers both
        /// use these, so code that reads several of them together takes this lock first.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Started when the device is constructed. It is the time base for the sync timer (Ticks)
        /// and for each sweep section's start time and duration in milliseconds.
        /// </summary>
        private readonly Stopwatch m_clock = Stopwatch.StartNew();

        // Identity and configuration, as programmed at the factory.
        public string SerialNumber = "iVA-SIM-0001";
        /// <summary>
        /// Public fields that the Set/Get handlers for identity write and read directly, so a test
        /// can preset or inspect them.
        /// </summary>
        public string PartNumber = "iVA-SIM-0";
        public string BuildStandard = "A";
        public ConfigurationVersions ConfigurationVersions = new ConfigurationVersions { Core = "1", State = "1", Calibration = "1" };

        // Sensors read by Poll.
        public ushort BatteryVoltage_mV = 4000;
        /// <summary>
        /// Poll reports these values as they stand at each call. Changing them takes effect on the
        /// next poll.
        /// </summary>
        public byte BatteryPercentage = 80;
        public ushort DrawnCurrent_mA = 350;
        public byte Alarms;
        public short ControlBoardTemp_C = 30;
        public short ReceiverTemp_C = 30;

        /// <summary>
        /// Raw ADC readings of the device under test by frequency in kHz, one value per port (four
        /// in AllPorts mode); a sweep samples them by linear interpolation.
        /// </summary>
        public readonly SortedList<double, double[]> Dut = new SortedList<double, double[]>();

        /// <summary>
        /// Acquisition time of one point, which sets how fast sweep sections come.
        /// </summary>
        public int TimePerPoint_ms = 1;

        /// <summary>
        /// Size in bytes of every memory section that Memory allocates: 256 * 1024 = 262144. A
        /// section takes its size on first use, so a later change does not resize it.
        /// GetCalStorageSize reports this value.
        /// </summary>
        public uint CalStorageSize = 256 * 1024;
        public ChargingMode ChargeMode = ChargingMode.Unknown;
        public CommunicationMode CommunicationMode = CommunicationMode.Standard;
        /// <summary>
        /// TurnedOff, ResetCount and IdentifyTimeout_ms only record that TurnOff, IssueReset and
        /// Identify arrived. Nothing else in the device reacts to them.
        /// </summary>
        public bool TurnedOff;
        public int ResetCount;
        public ushort IdentifyTimeout_ms;

        /// <summary>
        /// SetPartNumber, SetBuildStandard, SetSerialNumber, SetConfigVersions, SetCalData,
        /// SetBandwidthCalDate, SetInstrumentStateDefinition, SetFilterBankDefinition and
        /// SetSynthCorrectionPPM each add one. StoreCalibration and A2_SendData do not.
        /// GetEEPROMWriteCount reports the total.
        /// </summary>
        private uint m_eepromWrites;
        /// <summary>
        /// One byte array per MemorySection. Memory creates each one on first use.
        /// </summary>
        private readonly Dictionary<MemorySection, byte[]> m_memory = new Dictionary<MemorySection, byte[]>();
        /// <summary>
        /// Size stays 0 until StoreCalibration or SetCalData sets it. GetData compares block ends
        /// with Size to set EndBlock.
        /// </summary>
        private CalData m_calData = new CalData { Date = new DateTimeT(), Size = 0 };
        private DateTimeT m_bandwidthCalDate = new DateTimeT();

        private InstrumentState m_instrumentState = InstrumentState.Idle;
        private PowerMode m_powerMode = PowerMode.Normal;
        private MeasurementMode m_measurementMode = MeasurementMode.Idle;
        /// <summary>
        /// ApplyState copies a state's stored definition into the live settings. A state with no
        /// entry leaves the live settings unchanged.
        /// </summary>
        private readonly Dictionary<InstrumentState, InstrumentStateDefinition> m_stateDefinitions = new Dictionary<InstrumentState, InstrumentStateDefinition>();
        /// <summary>
        /// Keyed by the location byte given to SetFilterBankDefinition. Reads of an unset location
        /// return a default definition, which is not stored.
        /// </summary>
        private readonly Dictionary<byte, FilterBankDefinition> m_filterBank = new Dictionary<byte, FilterBankDefinition>();
        private SwitchState m_switchState = new SwitchState();
        private FilterBankSwitches m_filterBankSwitches = new FilterBankSwitches();
        private SixPortSwitches m_sixPortSwitches = new SixPortSwitches();
        private EnableState m_enableState = new EnableState();
        private LedState m_ledState = new LedState();
        /// <summary>
        /// RunSweeps reads this once per run to choose four values per point (AllPorts) or one.
        /// ApplyState can replace it from a state definition.
        /// </summary>
        private ADC_Mode m_adcMode = ADC_Mode.AllPorts;
        private ADCParams m_adcParams = new ADCParams { AverageFactor = 1, DelaySamples = 0 };
        /// <summary>
        /// Incremented before each ReadADC, so the first reading reports sample number 1.
        /// </summary>
        private uint m_adcSample;
        /// <summary>
        /// Indexed by (int)Synth, so the handlers need Synth values 0 and 1. Mode and Lock are set
        /// together by SetSynthMode.
        /// </summary>
        private readonly SynthInfo[] m_synths = { new SynthInfo(), new SynthInfo() };
        private float m_correctionPPM;
        private ulong m_transmitterFrequency_Hz;
        private ulong m_receiverFrequency_Hz;
        private LOInjectionSide m_receiverInjectionSide = LOInjectionSide.Low;
        private float m_ifFilterOffset_kHz;
        private float m_hpbw;
        private float m_ifbw;
        private byte[] m_syncGuid = new byte[16];
        /// <summary>
        /// Added to the stopwatch ticks to form the sync timer. It is changed with Interlocked
        /// instead of m_lock, so the timer handlers never wait on a running sweep.
        /// </summary>
        private long m_timerOffset;
        /// <summary>
        /// ThroughputTestReceive echoes whatever array the last ThroughputTestSend stored. Before
        /// any send it returns an empty array.
        /// </summary>
        private ushort[] m_throughputData = new ushort[0];

        // The sweep set up and the sections measured but not yet read.
        private InstrumentState m_sweepState;
        /// <summary>
        /// Null until SetupSweep. StartMeasurement refuses to start while this is null or empty.
        /// </summary>
        private Range[] m_sweepRanges;
        /// <summary>
        /// 0 repeats the ranges until StopMeasurement.
        /// </summary>
        private uint m_numberSweeps;
        private LOInjectionSide m_sweepInjectionSide;
        /// <summary>
        /// Measured sections waiting for GetSweepData, oldest first. RunSweeps only adds one while
        /// fewer than four are queued.
        /// </summary>
        private readonly Queue<PortSweepData> m_sections = new Queue<PortSweepData>();
        private Thread m_sweepThread;
        /// <summary>
        /// Set by StartMeasurement and cleared by StopMeasurement or at the natural end of
        /// RunSweeps. RunSweeps checks it before each section.
        /// </summary>
        private bool m_sweeping;

        /// <summary>
        /// Puts a calibration file in the calibration memory, as the app's WriteCalFile does.
        /// </summary>
        public void StoreCalibration(byte[] file, DateTime dateUtc)
        {
            // Runs under m_lock because RunSweeps and the other handlers can touch the same memory
            // and descriptor.
            lock (m_lock)
            {
                byte[] memory = Memory(MemorySection.Calibration);
                // Clearing first leaves no bytes of an earlier, longer file after the new one.
                // Array.Copy throws if the file is longer than the section, and in that case
                // m_calData is not changed.
                Array.Clear(memory, 0, memory.Length);
                Array.Copy(file, memory, file.Length);
                // Size is the file length, so GetData marks EndBlock on the block that reaches the
                // end of the file, not the end of storage.
                m_calData = new CalData { Date = ToDateTimeT(dateUtc), Size = (uint)file.Length };
            }
        }

        /// <summary>
        /// Fills Dut from a recorded sweep in SweepData's XML form (Sample/Frequency_kHz and
        /// Sample/RawADCValues/double), such as a simulated device's DUT.xml.
        /// </summary>
        public void LoadDut(System.IO.Stream sweepDataXml)
        {
            // The document root has to be SweepData. It is parsed before taking the lock, so a
            // parse error leaves Dut untouched.
            XElement sweepData = XDocument.Load(sweepDataXml).Element("SweepData");
            lock (m_lock)
            {
                // Clearing makes the file replace the previous DUT rather than merge with it.
                Dut.Clear();
                foreach (XElement sample in sweepData.Elements("Sample"))
                {
                    XElement raw = sample.Element("RawADCValues");
                    // Samples without RawADCValues are skipped. Each kept sample needs a
                    // Frequency_kHz element.
                    if (raw != null)
                    {
                        // The invariant culture makes "1.5" parse the same on every locale. The
                        // indexer keeps the last sample when two share a frequency, and the values
                        // array may hold fewer than four entries (see Measure).
                        Dut[Convert.ToDouble(sample.Element("Frequency_kHz").Value, CultureInfo.InvariantCulture)] =
                            raw.Elements("double").Select(v => Convert.ToDouble(v.Value, CultureInfo.InvariantCulture)).ToArray();
                    }
                }
            }
        }

        #region Connecting and polling

        /// <summary>
        /// Charging state, charge current and the 700 ms poll interval are fixed. Only the public
        /// sensor fields vary.
        /// </summary>
        protected override void Poll()
        {
            var info = new Info
            {
                BatteryVoltage_mV = BatteryVoltage_mV,
                BatteryPercentage = BatteryPercentage,
                ChargeCurrent_mA = 0,
                DrawnCurrent_mA = DrawnCurrent_mA,
                Charging = false,
                ChargeMode = ChargeMode,
                PollInterval_ms = 700,
                Alarms = Alarms,
                ControlBoardTemp_C = new ValidatedInt16 { Value = ControlBoardTemp_C, Updated = true },
                ReceiverTemp_C = new ValidatedInt16 { Value = ReceiverTemp_C, Updated = true },
            };
            PollReturn(info);
        }

        protected override void DiagnosticsPoll()
        {
            lock (m_lock)
            {
                // ReadADC reads the synths and Dut and bumps the sample counter, so it runs under
                // the lock.
                DiagnosticsPollReturn(new DiagnosticsInfo
                {
                    ADCValues = ReadADC(),
                    HWEnableState = m_enableState,
                    HWSwitchState = m_switchState,
                    FBSwitchState = m_filterBankSwitches,
                    SPRSwitchState = m_sixPortSwitches,
                });
            }
        }

        protected override void GetRawADCValues()
        {
            lock (m_lock) { GetRawADCValuesReturn(ReadADC()); }
        }

        /// <summary>
        /// Each identity setter stores the value, counts one EEPROM write and acknowledges. Each
        /// getter returns the field as it stands.
        /// </summary>
        protected override void SetPartNumber(String pnum) { PartNumber = pnum; m_eepromWrites++; SetPartNumberReturn(); }
        protected override void GetPartNumber() { GetPartNumberReturn(PartNumber); }
        protected override void SetBuildStandard(String snum) { BuildStandard = snum; m_eepromWrites++; SetBuildStandardReturn(); }
        protected override void GetBuildStandard() { GetBuildStandardReturn(BuildStandard); }
        protected override void SetSerialNumber(String bs) { SerialNumber = bs; m_eepromWrites++; SetSerialNumberReturn(); }
        protected override void GetSerialNumber() { GetSerialNumberReturn(SerialNumber); }
        protected override void SetConfigVersions(ConfigurationVersions vers) { ConfigurationVersions = vers; m_eepromWrites++; SetConfigVersionsReturn(); }
        protected override void GetConfigVersions() { GetConfigVersionsReturn(ConfigurationVersions); }
        /// <summary>
        /// Alarms is also copied into every sweep section, so clearing it affects sections measured
        /// afterwards.
        /// </summary>
        protected override void ClearAlarms() { Alarms = 0; ClearAlarmsReturn(); }
        protected override void Identify(UInt16 timeout_ms) { IdentifyTimeout_ms = timeout_ms; IdentifyReturn(); }
        protected override void GetEEPROMWriteCount() { GetEEPROMWriteCountReturn(m_eepromWrites); }
        protected override void SetCommunicationMode(CommunicationMode mode) { CommunicationMode = mode; SetCommunicationModeReturn(); }
        protected override void SetChargingMode(ChargingMode mode) { ChargeMode = mode; SetChargingModeReturn(); }
        protected override void TurnOff() { TurnedOff = true; TurnOffReturn(); }
        protected override void IssueReset() { ResetCount++; IssueResetReturn(); }
        protected override void ThroughputTestSend(UInt16[] data) { m_throughputData = data; ThroughputTestSendReturn(true); }
        protected override void ThroughputTestReceive() { ThroughputTestReceiveReturn(m_throughputData); }

        #endregion

        #region Calibration memory

        /// <summary>
        /// Replaces only the descriptor (date and size). The calibration bytes in memory are left
        /// as they are.
        /// </summary>
        protected override void SetCalData(CalData calData) { lock (m_lock) { m_calData = calData; m_eepromWrites++; } SetCalDataReturn(); }
        protected override void GetCalData() { lock (m_lock) { GetCalDataReturn(m_calData); } }
        protected override void GetCalStorageSize() { GetCalStorageSizeReturn(CalStorageSize); }

        /// <summary>
        /// Fills one FileData block from calibration memory starting at offset. The request carries
        /// no section, and the reply always names Calibration.
        /// </summary>
        protected override void GetData(UInt32 offset)
        {
            var data = new FileData { Offset = offset, Section = MemorySection.Calibration };
            lock (m_lock)
            {
                byte[] memory = Memory(MemorySection.Calibration);
                // The copy stops at the end of memory, so bytes of a block that runs past storage
                // keep their default value.
                for (uint i = 0; i < data.Data.Length && offset + i < memory.Length; i++)
                {
                    data.Data[i] = memory[offset + i];
                }
                // True for the first block whose end reaches m_calData.Size, and for every later
                // offset. With Size 0 every block is the end block.
                data.EndBlock = offset + data.Data.Length >= m_calData.Size;
            }
            GetDataReturn(data);
        }

        protected override void A2_SendData(FileData data)
        {
            bool stored;
            lock (m_lock)
            {
                // Unlike GetData, this writes to the section named in the data.
                byte[] memory = Memory(data.Section);
                // A block that would run past the section is refused whole. For example, 64 bytes
                // at offset 262100 end at 262164, past 262144, so nothing is written and false is
                // returned. The calibration descriptor and the write count are not changed here.
                stored = data.Offset + data.Data.Length <= memory.Length;
                if (stored)
                {
                    Array.Copy(data.Data, 0, memory, data.Offset, data.Data.Length);
                }
            }
            A2_SendDataReturn(stored);
        }

        protected override void SetBandwidthCalDate(DateTimeT date) { m_bandwidthCalDate = date; m_eepromWrites++; SetBandwidthCalDateReturn(); }
        protected override void GetBandwidthCalDate() { GetBandwidthCalDateReturn(m_bandwidthCalDate); }

        #endregion

        #region Instrument settings

        /// <summary>
        /// Applying the state can also replace the enable, switch, ADC mode and synth mode settings
        /// from its stored definition.
        /// </summary>
        protected override void SetInstrumentState(InstrumentState state) { lock (m_lock) { ApplyState(state); } SetInstrumentStateReturn(); }
        /// <summary>
        /// Returns the last state applied, which StartMeasurement also sets to the sweep's state.
        /// </summary>
        protected override void GetInstrumentState() { GetInstrumentStateReturn(m_instrumentState); }
        protected override void SetPowerMode(PowerMode mode) { m_powerMode = mode; SetPowerModeReturn(); }
        protected override void GetPowerMode() { GetPowerModeReturn(m_powerMode); }
        protected override void GetMeasurementMode() { GetMeasurementModeReturn(m_measurementMode); }

        /// <summary>
        /// A state with no stored definition gets a blank one with AllPorts ADC mode. The blank is
        /// returned but not stored.
        /// </summary>
        protected override void GetInstrumentStateDefinition(InstrumentState state)
        {
            InstrumentStateDefinition definition;
            lock (m_lock)
            {
                if (!m_stateDefinitions.TryGetValue(state, out definition))
                {
                    definition = new InstrumentStateDefinition { EnableState = new EnableState(), SwitchState = new SwitchState(), ADCMode = ADC_Mode.AllPorts };
                }
            }
            GetInstrumentStateDefinitionReturn(definition);
        }

        /// <summary>
        /// Storing a definition does not change the live settings. They change the next time
        /// ApplyState selects that state.
        /// </summary>
        protected override void SetInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition stateDefinitions)
        {
            lock (m_lock) { m_stateDefinitions[state] = stateDefinitions; m_eepromWrites++; }
            SetInstrumentStateDefinitionReturn();
        }

        protected override void GetFilterBankDefinition(Byte location)
        {
            FilterBankDefinition definition;
            lock (m_lock)
            {
                if (!m_filterBank.TryGetValue(location, out definition))
                {
                    // Default reply for a location never set. It is not stored.
                    definition = new FilterBankDefinition { SwitchState = new FilterBankSwitches() };
                }
            }
            GetFilterBankDefinitionReturn(definition);
        }

        protected override void SetFilterBankDefinition(Byte location, FilterBankDefinition definition)
        {
            lock (m_lock) { m_filterBank[location] = definition; m_eepromWrites++; }
            SetFilterBankDefinitionReturn();
        }

        /// <summary>
        /// These switch, enable, LED and ADC setters replace the live value directly. A later
        /// ApplyState with a stored definition overwrites switch, enable and ADC mode again.
        /// </summary>
        protected override void GetSwitchState() { GetSwitchStateReturn(m_switchState); }
        protected override void SetSwitchState(SwitchState state) { m_switchState = state; SetSwitchStateReturn(); }
        protected override void GetFilterBankSwitches() { GetFilterBankSwitchesReturn(m_filterBankSwitches); }
        protected override void SetFilterBankSwitches(FilterBankSwitches switches) { m_filterBankSwitches = switches; SetFilterBankSwitchesReturn(); }
        protected override void GetSixPortSwitches() { GetSixPortSwitchesReturn(m_sixPortSwitches); }
        protected override void SetSixPortSwitches(SixPortSwitches switches) { m_sixPortSwitches = switches; SetSixPortSwitchesReturn(); }
        protected override void GetEnableState() { GetEnableStateReturn(m_enableState); }
        protected override void SetEnableState(EnableState state) { m_enableState = state; SetEnableStateReturn(); }
        protected override void GetLedState() { GetLedStateReturn(m_ledState); }
        protected override void SetLedState(LedState state) { m_ledState = state; SetLedStateReturn(); }
        protected override void SetADCMode(ADC_Mode mode) { m_adcMode = mode; SetADCModeReturn(); }
        protected override void GetADCMode() { GetADCModeReturn(m_adcMode); }
        protected override void GetADCParams() { GetADCParamsReturn(m_adcParams); }
        protected override void SetADCParams(ADCParams adcParams) { m_adcParams = adcParams; SetADCParamsReturn(); }

        /// <summary>
        /// The state is applied before the ADC parameters are stored, because state definitions do
        /// not carry ADC parameters.
        /// </summary>
        protected override void SetupCalibration(InstrumentState state, ADCParams adcParams)
        {
            lock (m_lock) { ApplyState(state); m_adcParams = adcParams; }
            SetupCalibrationReturn();
        }

        /// <summary>
        /// SynthPoll returns the stored SynthInfo itself, as updated by the setters below and by
        /// ApplyState.
        /// </summary>
        protected override void SynthPoll(Synth device) { lock (m_lock) { SynthPollReturn(m_synths[(int)device]); } }
        /// <summary>
        /// The stimulus synth's frequency is the point ReadADC samples the DUT at.
        /// </summary>
        protected override void SetSynthFrequency(Synth device, UInt64 freq_Hz) { lock (m_lock) { m_synths[(int)device].Frequency_Hz = freq_Hz; } SetSynthFrequencyReturn(); }
        protected override void SetSynthResolution(Synth device, UInt32 freq_Hz) { lock (m_lock) { m_synths[(int)device].Resolution_Hz = freq_Hz; } SetSynthResolutionReturn(); }
        protected override void SetSynthPower(Synth device, SynthPower power) { lock (m_lock) { m_synths[(int)device].Power = power; } SetSynthPowerReturn(); }
        protected override void SetSynthAlgorithm(Synth device, SynthAlgorithm algorithm) { lock (m_lock) { m_synths[(int)device].Algorithm = algorithm; } SetSynthAlgorithmReturn(); }
        protected override void SetSynthCorrectionPPM(Single ppm) { m_correctionPPM = ppm; m_eepromWrites++; SetSynthCorrectionPPMReturn(); }
        protected override void GetSynthCorrectionPPM() { GetSynthCorrectionPPMReturn(m_correctionPPM); }

        protected override void SetSynthMode(Synth device, SynthMode mode)
        {
            lock (m_lock)
            {
                // A synth locks once it is powered.
                m_synths[(int)device].Mode = mode;
                // ApplyState sets Mode from a definition without touching Lock, so Lock follows
                // only this handler.
                m_synths[(int)device].Lock = mode != SynthMode.Off;
            }
            SetSynthModeReturn();
        }

        protected override void SetTransmitterFrequency(UInt64 frequency_Hz) { m_transmitterFrequency_Hz = frequency_Hz; SetTransmitterFrequencyReturn(); }
        protected override void GetTransmitterFrequency() { GetTransmitterFrequencyReturn(m_transmitterFrequency_Hz); }
        protected override void SetReceiverFrequency(UInt64 frequency_Hz) { m_receiverFrequency_Hz = frequency_Hz; SetReceiverFrequencyReturn(); }
        protected override void GetReceiverFrequency() { GetReceiverFrequencyReturn(m_receiverFrequency_Hz); }
        protected override void SetReceiverLOInjectionSide(LOInjectionSide side) { m_receiverInjectionSide = side; SetReceiverLOInjectionSideReturn(); }
        protected override void GetReceiverLOInjectionSide() { GetReceiverLOInjectionSideReturn(m_receiverInjectionSide); }
        protected override void SetReceiverIFFilterFreqOffset(Single offset_kHz) { m_ifFilterOffset_kHz = offset_kHz; SetReceiverIFFilterFreqOffsetReturn(); }
        protected override void GetReceiverIFFilterFreqOffset() { GetReceiverIFFilterFreqOffsetReturn(m_ifFilterOffset_kHz); }
        protected override void SetHPBW(Single hpbw) { m_hpbw = hpbw; SetHPBWReturn(); }
        protected override void GetHPBW() { GetHPBWReturn(m_hpbw); }
        protected override void SetIFBW(Single ifbw) { m_ifbw = ifbw; SetIFBWReturn(); }
        protected override void GetIFBW() { GetIFBWReturn(m_ifbw); }
        protected override void GetSyncGUID() { GetSyncGUIDReturn(m_syncGuid); }
        /// <summary>
        /// Stores the array given, of whatever length. GetSyncGUID returns it as stored.
        /// </summary>
        protected override void SetSyncGUID(Byte[] guid) { m_syncGuid = guid; SetSyncGUIDReturn(); }

        // The sync timer counts tenths of a millisecond (TICKS_PER_MS).
        protected override void SyncGetTimer() { SyncGetTimerReturn(Ticks()); }
        /// <summary>
        /// Shifts the offset so that Ticks reads count at this instant and keeps counting from
        /// there. For example, at 2000 ms the clock gives 20000 ticks; setting 500 adds 500 − 20000
        /// = −19500, so Ticks returns 500 and then rises by 10 per millisecond.
        /// </summary>
        protected override void SyncSetTimer(UInt32 count) { Interlocked.Add(ref m_timerOffset, (long)count - Ticks()); SyncSetTimerReturn(); }
        /// <summary>
        /// A negative count moves the timer back.
        /// </summary>
        protected override void SyncAdjustTimer(Int32 count) { Interlocked.Add(ref m_timerOffset, count); SyncAdjustTimerReturn(); }
        /// <summary>
        /// Math.Round rounds halves to even: 1234 ticks gives 123.4, returned as 123; 1235 gives
        /// 123.5, returned as 124; 1245 gives 124.5, returned as 124.
        /// </summary>
        protected override void TicksToMilliseconds(UInt32 ticks) { TicksToMillisecondsReturn((uint)Math.Round(ticks / TICKS_PER_MS)); }

        #endregion

        #region Sweeping

        /// <summary>
        /// Stores the plan only, and nothing is measured until StartMeasurement. synthOp and
        /// fixed_Hz are not kept. A running sweep keeps the values it copied when it started.
        /// </summary>
        protected override void SetupSweep(InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, UInt32 numberSweeps, LOInjectionSide injectionSide, UInt64 fixed_Hz)
        {
            lock (m_lock)
            {
                m_sweepState = state;
                m_sweepRanges = sweepRanges_Hz;
                m_numberSweeps = numberSweeps;
                m_sweepInjectionSide = injectionSide;
            }
            SetupSweepReturn();
        }

        /// <summary>
        /// The switching settings are accepted and dropped. Only the acknowledgement is sent.
        /// </summary>
        protected override void SetupRxSwitching(Boolean rxSwitchingEnabled, UInt16 rxHighFreq_MHz, UInt16 rxHighThreshold, Single rxHighSlope, UInt16 rxLowFreq_MHz, UInt16 rxLowThreshold, Single rxLowSlope)
        {
            SetupRxSwitchingReturn();
        }

        /// <summary>
        /// Replies true only for a frequency sweep with at least one range set up while no sweep is
        /// running. Otherwise nothing changes and the reply is false.
        /// </summary>
        protected override void StartMeasurement(MeasurementMode mode)
        {
            bool started = false;
            lock (m_lock)
            {
                if (mode == MeasurementMode.FrequencySweep && m_sweepRanges != null && m_sweepRanges.Length > 0 && !m_sweeping)
                {
                    // Sections left from an earlier sweep are dropped so GetSweepData returns only
                    // this sweep's data.
                    m_sections.Clear();
                    m_measurementMode = mode;
                    // Applied before the thread starts because the sweep state's definition can
                    // change m_adcMode, which RunSweeps reads at once.
                    ApplyState(m_sweepState);
                    m_sweeping = true;
                    // A background thread does not keep the test process alive.
                    m_sweepThread = new Thread(RunSweeps) { Name = "ProtoManDevice sweep", IsBackground = true };
                    m_sweepThread.Start();
                    started = true;
                }
            }
            StartMeasurementReturn(started);
        }

        /// <summary>
        /// Clears the flag under the lock but joins outside it. RunSweeps needs the lock to see the
        /// flag and leave, so joining while holding it would never finish.
        /// </summary>
        protected override void StopMeasurement()
        {
            Thread sweepThread;
            lock (m_lock)
            {
                m_sweeping = false;
                sweepThread = m_sweepThread;
                m_sweepThread = null;
            }
            if (sweepThread != null)
            {
                sweepThread.Join();
            }
            lock (m_lock)
            {
                // Cleared only after the join, so no section measured before the stop is left in
                // the queue. The reply is true even when no sweep was running.
                m_sections.Clear();
                m_measurementMode = MeasurementMode.Idle;
            }
            StopMeasurementReturn(true);
        }

        protected override void GetSweepStatus()
        {
            var status = new SweepStatus { Error = SweepError.None, Paused = false };
            lock (m_lock)
            {
                // The queue never exceeds four sections (RunSweeps waits at four), so the byte cap
                // is not reached in practice.
                status.QueueLength = (byte)Math.Min(m_sections.Count, byte.MaxValue);
                // Queued sections report DataReady even after the sweep has ended. The reply
                // reports Sweeping only when the queue is empty, and Idle once the sweep has also
                // stopped.
                status.State = m_sections.Count > 0 ? SweepState.DataReady : (m_sweeping ? SweepState.Sweeping : SweepState.Idle);
            }
            GetSweepStatusReturn(status);
        }

        /// <summary>
        /// Hands out the oldest section. An empty queue gets the protocol's InvalidOperation reply,
        /// and the reply is sent outside the lock.
        /// </summary>
        protected override void GetSweepData()
        {
            PortSweepData section = null;
            lock (m_lock)
            {
                if (m_sections.Count > 0)
                {
                    section = m_sections.Dequeue();
                }
            }
            if (section == null)
            {
                ProtoManException(ErrorType.InvalidOperation);
            }
            else
            {
                GetSweepDataReturn(section);
            }
        }

        /// <summary>
        /// Measures the ranges set up, one section of up to 208 values at a time, NumberSweeps
        /// times (0: until stopped). The queue holds a few sections; measuring waits while it is full.
        /// </summary>
        private void RunSweeps()
        {
            // The plan is copied under the lock so a SetupSweep during the run cannot change
            // ranges midway.
            Range[] ranges;
            LOInjectionSide side;
            uint numberSweeps;
            lock (m_lock)
            {
                ranges = m_sweepRanges;
                side = m_sweepInjectionSide;
                numberSweeps = m_numberSweeps;
            }
            // AllPorts gives 208 / 4 = 52 points per section. Any other mode gives 208
            // single-value points.
            int ports = m_adcMode == ADC_Mode.AllPorts ? 4 : 1;
            int pointsPerSection = SECTION_WORDS / ports;

            // With numberSweeps 0 the loop has no end condition and leaves only through the stop
            // check below.
            for (uint iteration = 0; numberSweeps == 0 || iteration < numberSweeps; iteration++)
            {
                for (int rangeIndex = 0; rangeIndex < ranges.Length; rangeIndex++)
                {
                    List<ulong> points = Points(ranges[rangeIndex]);
                    // A range is cut into sections of pointsPerSection points. For example, 120
                    // points in AllPorts mode become sections of 52, 52 and 16.
                    for (int first = 0; first < points.Count; first += pointsPerSection)
                    {
                        // Backpressure: while four sections are queued the thread sleeps in 5 ms
                        // steps. This is also the only place a stop is noticed, so a stop lands
                        // before the next section at the latest after the current section's sleep.
                        while (true)
                        {
                            lock (m_lock)
                            {
                                if (!m_sweeping) { return; }
                                if (m_sections.Count < 4) { break; }
                            }
                            Thread.Sleep(5);
                        }

                        uint start_ms = (uint)m_clock.ElapsedMilliseconds;
                        int count = Math.Min(pointsPerSection, points.Count - first);
                        // Simulated acquisition time. For example, 52 points at 1 ms each sleep
                        // about 52 ms, which becomes the section's duration.
                        Thread.Sleep(count * TimePerPoint_ms);

                        // DataRange spans the section's own first and last points with the range's
                        // step. Length counts values, not points, so 52 AllPorts points give 208.
                        // Complete is true only for the last section of the last range in each
                        // iteration.
                        var section = new PortSweepData
                        {
                            SweepIteration = iteration,
                            DataRange = new Range { Start = points[first], Stop = points[first + count - 1], Step = ranges[rangeIndex].Step },
                            Mode = m_adcMode,
                            Length = (byte)(count * ports),
                            Complete = rangeIndex == ranges.Length - 1 && first + count == points.Count,
                            SweepRangeIndex = (byte)rangeIndex,
                            SweepDataStartTime_ms = start_ms,
                            SweepDataDuration_ms = (uint)m_clock.ElapsedMilliseconds - start_ms,
                            Alarms = Alarms,
                            PollDataUpdated = false,
                            OutOfSync = false,
                        };
                        lock (m_lock)
                        {
                            // The state is read when the section is built, so a state change
                            // during the sleep shows in this section.
                            section.State = m_instrumentState;
                            for (int point = 0; point < count; point++)
                            {
                                // Range points are in Hz, and Dut is keyed in kHz.
                                double[] raw = Measure(points[first + point] / 1e3, ports);
                                // first + point counts from the start of the range, so Alternating
                                // keeps alternating across section boundaries: even points are
                                // low, odd points are high.
                                bool high = side == LOInjectionSide.High || (side == LOInjectionSide.Alternating && (first + point) % 2 == 1);
                                for (int port = 0; port < ports; port++)
                                {
                                    int index = point * ports + port;
                                    // Interpolated readings are rounded and clamped into 0..65535
                                    // before storing.
                                    section.Data[index] = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(raw[port])));
                                    // One bit per value, least significant bit first: value 13
                                    // sets bit 5 of byte 1. All ports of a point share the same
                                    // side.
                                    if (high) { section.InjectionSide[index / 8] |= (byte)(1 << (index % 8)); }
                                }
                            }
                            m_sections.Enqueue(section);
                        }
                    }
                }
            }

            // Reached only when a finite number of sweeps runs out. A stop returns earlier, and
            // StopMeasurement resets the mode itself.
            lock (m_lock)
            {
                m_sweeping = false;
                m_measurementMode = MeasurementMode.Idle;
            }
        }

        /// <summary>
        /// Step 0 gives the single point Start. Otherwise the points are Start, Start + Step and so
        /// on, up to and including Stop. For example, 1000–1250 step 100 gives 1000, 1100 and 1200.
        /// Start above Stop gives no points, and that range produces no section.
        /// </summary>
        private static List<ulong> Points(Range range)
        {
            var points = new List<ulong>();
            if (range.Step == 0)
            {
                points.Add(range.Start);
                return points;
            }
            for (ulong frequency = range.Start; frequency <= range.Stop; frequency += range.Step)
            {
                points.Add(frequency);
            }
            return points;
        }

        #endregion

        #region Outside connecting, polling, calibration and sweeping

        /// <summary>
        /// The commands in this region are not modelled. Each one answers with the InvalidOperation
        /// error instead of a normal reply.
        /// </summary>
        protected override void A1_GetProgramPartition() { ProtoManException(ErrorType.InvalidOperation); }
        protected override void A3_VerifyData(MemorySection section, UInt64 checksum, UInt64 iLength) { ProtoManException(ErrorType.InvalidOperation); }
        protected override void GetPiconetClock() { ProtoManException(ErrorType.InvalidOperation); }
        protected override void BluetoothSync() { ProtoManException(ErrorType.InvalidOperation); }
        protected override void GetSynthRegVal(Synth device, Byte reg) { ProtoManException(ErrorType.InvalidOperation); }
        protected override void SetupTransometerTx(UInt16 startOffset_ms, Byte pointDelay_ms) { ProtoManException(ErrorType.InvalidOperation); }
        protected override void SetupTransometerRx(UInt32 start_ticks, UInt16 startOffset_ms, Byte pointDelay_ms, Single ifFilterOffset_kHz) { ProtoManException(ErrorType.InvalidOperation); }
        protected override void StartRFSync(SyncRole role, UInt64 frequency_Hz, Boolean verify, UInt16 threshold, UInt32 startTicks) { ProtoManException(ErrorType.InvalidOperation); }
        protected override void GetTransometerSyncState() { GetTransometerSyncStateReturn(TransometerSyncState.Idle); }
        protected override void GetSyncVerifyTicks() { ProtoManException(ErrorType.InvalidOperation); }

        #endregion

        #region Helpers

        /// <summary>
        /// Callers hold m_lock. The state always changes. The enable, switch, ADC mode and both
        /// synth modes change only when a definition for that state is stored.
        /// </summary>
        private void ApplyState(InstrumentState state)
        {
            m_instrumentState = state;
            InstrumentStateDefinition definition;
            if (m_stateDefinitions.TryGetValue(state, out definition))
            {
                m_enableState = definition.EnableState;
                m_switchState = definition.SwitchState;
                m_adcMode = definition.ADCMode;
                // Only synth modes are taken from the definition. Lock, frequency and power keep
                // their values.
                m_synths[0].Mode = definition.SynthMode[0];
                m_synths[1].Mode = definition.SynthMode[1];
            }
        }

        /// <summary>
        /// Callers hold m_lock. A new section is CalStorageSize zero bytes and is kept for later
        /// calls.
        /// </summary>
        private byte[] Memory(MemorySection section)
        {
            byte[] memory;
            if (!m_memory.TryGetValue(section, out memory))
            {
                memory = new byte[CalStorageSize];
                m_memory[section] = memory;
            }
            return memory;
        }

        /// <summary>
        /// The DUT's raw readings at a frequency, interpolated linearly; zero with no DUT.
        /// </summary>
        private double[] Measure(double frequency_kHz, int ports)
        {
            var result = new double[ports];
            // With no DUT loaded every port reads zero.
            if (Dut.Count == 0) { return result; }

            IList<double> keys = Dut.Keys;
            int upper = 0;
            // upper ends at the first key at or above the frequency, or at Count when every key is
            // below it.
            while (upper < keys.Count && keys[upper] < frequency_kHz) { upper++; }
            int lower = Math.Max(0, upper - 1);
            // The clamps give flat values outside the table. For example, with keys 1000 and 2000:
            // 500 kHz reads the 1000 kHz values and 3000 kHz reads the 2000 kHz values. At 1250
            // kHz the fraction is 0.25, so readings of 10 and 30 give 15.
            upper = Math.Min(upper, keys.Count - 1);
            double fraction = keys[upper] == keys[lower] ? 0 : (frequency_kHz - keys[lower]) / (keys[upper] - keys[lower]);
            for (int port = 0; port < ports; port++)
            {
                // A frequency with fewer readings than ports repeats its last one, so a
                // single-value entry serves all four ports.
                double a = Dut.Values[lower][Math.Min(port, Dut.Values[lower].Length - 1)];
                double b = Dut.Values[upper][Math.Min(port, Dut.Values[upper].Length - 1)];
                result[port] = a + (b - a) * fraction;
            }
            return result;
        }

        /// <summary>
        /// The four reflectometer ports at the stimulus frequency, the attenuator and over-power
        /// channels at rest and the battery.
        /// </summary>
        private RawADCValues ReadADC()
        {
            // Seven channels are reported. The increment runs first, so sample numbers start at 1.
            var values = new RawADCValues { SampleNumber = ++m_adcSample, ValuesUpdatedChannelListCount = 7 };
            // Hz to kHz. Before any SetSynthFrequency the stimulus frequency is 0, which reads the
            // DUT's lowest entry.
            double[] ports = Measure(m_synths[(int)Synth.Stimulus].Frequency_Hz / 1e3, 4);
            for (int i = 0; i < 4; i++)
            {
                values.Values[i] = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(ports[i])));
            }
            // The battery channel carries BatteryVoltage_mV as is. The other channels not set here
            // keep their default values.
            values.Values[(int)ADC_Channel.BatteryVoltage] = BatteryVoltage_mV;
            for (int i = 0; i < 7; i++)
            {
                values.ValuesUpdatedChannelList[i] = (ADC_Channel)i;
            }
            return values;
        }

        /// <summary>
        /// Milliseconds times 10, plus the offset, truncated by the cast: 1234.56 ms with no offset
        /// gives 12345.
        /// </summary>
        private uint Ticks()
        {
            return (uint)(m_clock.Elapsed.TotalMilliseconds * TICKS_PER_MS + Interlocked.Read(ref m_timerOffset));
        }

        /// <summary>
        /// Takes the fields as given, without converting between time zones, and drops fractions of
        /// a second.
        /// </summary>
        private static DateTimeT ToDateTimeT(DateTime date)
        {
            return new DateTimeT { Year = (ushort)date.Year, Month = (byte)date.Month, Day = (byte)date.Day, Hour = (byte)date.Hour, Minute = (byte)date.Minute, Second = (byte)date.Second };
        }

        #endregion
    }
}
