/*
 * Drives one iVA instrument through a ProtoMan client: connecting, loading configuration and
 * calibration, polling, throughput testing, moving calibration files to and from the unit, and
 * uploading firmware. Most properties pass straight to Client, converting between the common types
 * and the ProtoMan types, while four enable and switch states are also cached here and overwritten
 * on every poll. InternalConnect creates and opens the client, then starts a background thread
 * that calls Poll every 700 ms until StopPolling clears m_polling; Disconnect stops that thread
 * and drops the client. The throughput test and firmware upload both stop polling while they run,
 * and the upload runs on a background task that resets the unit and may reconnect by rediscovery.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using Mirotix.Platform;

using Mirotix.Platform.ProtoMan;
using Gardezo.FTDISharp;
using Gardezo.IVACommon;
using Gardezo.IVACore.ProtoMan;

using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Concrete iVA built on AbstractIVA; its Client is null while disconnected and replaced on
    /// every connect, so most members here need a live connection to work.
    /// </summary>
    public class IVA : AbstractIVA
    {
        // These hold the actual state.
        private EnableState m_enableState;
        /// <summary>
        /// Backing field for SwitchState; written by its setter and overwritten by DiagnosticsPoll,
        /// so it holds whichever came last.
        /// </summary>
        private SwitchState m_switchState;
        /// <summary>
        /// Backing field for FilterBankSwitches, refreshed the same way from each diagnostics poll.
        /// </summary>
        private FilterBankSwitches m_filterBankSwitches;
        /// <summary>
        /// Backing field for SixPortSwitches, refreshed the same way from each diagnostics poll.
        /// </summary>
        private SixPortSwitches m_sixPortSwitches;

        // These are the polling thread.
        private Thread m_pollThread;
        /// <summary>
        /// Runs ContinuousThroughputTest; it is started only by StartThroughputTest after polling
        /// has been stopped.
        /// </summary>
        private Thread m_throughputTestingThread;

        /// <summary>
        /// Run flag for the poll loop: set by StartPolling, cleared by StopPolling, and read by
        /// ContinuousPoll on its own thread to decide when to exit.
        /// </summary>
        private Boolean m_polling;
        /// <summary>
        /// Count of consecutive failed polls; reset to 0 by each successful poll, and at 5 the loop
        /// queues a disconnect.
        /// </summary>
        private int m_pollErrors;
        /// <summary>
        /// Run flag for the throughput loop; set by the test thread itself and cleared by
        /// StopThroughputTest.
        /// </summary>
        private Boolean m_throughputTesting;

        // Throughput testing constants
        private const int DATA_WORDS = 150;
        /// <summary>
        /// Number of send/receive round trips timed together before one throughput figure is
        /// reported.
        /// </summary>
        private const int DATA_LOOPS = 20;

        /// <summary>
        /// Handler for throughput results, given the rate in kilobytes per second as computed by
        /// ContinuousThroughputTest.
        /// </summary>
        public delegate void ThroughputDataHandler(IVA sender, double kBps);
        public event ThroughputDataHandler ThroughputDataReceived;

        /// <summary>
        /// Gets and sets the module path/directory for locating resources such as LAPs.
        /// This is set when the application is initialized.
        /// </summary>
        public static string ResourceDirectory { get; set; }

        /// <summary>
        /// Serialize access to the client
        /// </summary>
        private Object m_lock = new Object();

        /// <summary>
        /// Builds every subsystem object up front with a back reference to this instrument, so they
        /// exist before any connection is made.
        /// </summary>
        public IVA(string identifier, ConnectionInfo connectionInfo) : base(identifier, connectionInfo)
        {
            m_sweeper = new Sweeper(this);
            m_transmitter = new Transmitter(this);
            m_receiver = new Receiver(this);
            // The synth map is fixed at exactly two entries, LocalOsc and Stimulus; Poll iterates
            // its keys to refresh each synth.
            m_synths = new ReadOnlyDictionary<SynthType, AbstractSynth>(new Dictionary<SynthType, AbstractSynth>()
            {
                { SynthType.LocalOsc, new Synth(this, SynthType.LocalOsc) },
                { SynthType.Stimulus, new Synth(this, SynthType.Stimulus) }
            });
            m_reflectometer = new Reflectometer(this);
            m_transometer = new Transometer(this);
            m_spectrometer = new Spectrometer(this);
        }

        /// <summary>
        /// Read from the unit on every access; nothing is cached.
        /// </summary>
        public override uint EEPROMWriteCount { get { return Client.GetEEPROMWriteCount(); } }

        public override EnableState EnableState
        {
            get { return m_enableState; }
            set
            {
                // The local copy is stored before the command is sent, so if the send throws the
                // getter still returns the new value until the next poll overwrites it.
                m_enableState = value;
                Client.SetEnableState(m_enableState.ToProtoman());
            }
        }

        public override SwitchState SwitchState
        {
            get { return m_switchState; }
            set
            {
                m_switchState = value;
                Client.SetSwitchState(m_switchState.ToProtoman());
            }
        }

        public override FilterBankSwitches FilterBankSwitches
        {
            get { return m_filterBankSwitches; }
            set
            {
                m_filterBankSwitches = value;
                Client.SetFilterBankSwitches(m_filterBankSwitches.ToProtoman());
            }
        }

        public override SixPortSwitches SixPortSwitches
        {
            get { return m_sixPortSwitches; }
            set
            {
                m_sixPortSwitches = value;
                Client.SetSixPortSwitches(m_sixPortSwitches.ToProtoman());
            }
        }

        public override Gardezo.IVACommon.ADCParams ADCParams
        {
            get { return Client.GetADCParams().FromProtoman(); }
            set { Client.SetADCParams(value.ToProtoman()); }
        }

        /// <summary>
        /// Both directions cast by numeric value, so the common and ProtoMan ADC mode enums must
        /// keep matching underlying values.
        /// </summary>
        public override ADCMode ADCMode
        {
            get { return (ADCMode)Client.GetADCMode(); }
            set { Client.SetADCMode((Gardezo.IVACore.ProtoMan.ADC_Mode)value); }
        }

        public override float CorrectionPPM
        {
            get { return Client.GetSynthCorrectionPPM(); }
            set { Client.SetSynthCorrectionPPM(value); }
        }

        public override Gardezo.IVACommon.InstrumentState InstrumentState
        {
            get { return Client.GetInstrumentState().FromProtoman(); }
            set { Client.SetInstrumentState(value.ToProtoman()); }
        }

        public override InstrumentStateDefinition GetInstrumentStateDefinition(Gardezo.IVACommon.InstrumentState instrumentState)
        {
            // The definition is fetched for the given state and wrapped together with that state
            // so the pair can be written back by SetInstrumentStateDefinition.
            return new InstrumentStateDefinition(instrumentState, Client.GetInstrumentStateDefinition(instrumentState.ToProtoman()));
        }

        public override void SetInstrumentStateDefinition(InstrumentStateDefinition instrumentStateDefinition)
        {
            Client.SetInstrumentStateDefinition(instrumentStateDefinition.InstrumentState.ToProtoman(), instrumentStateDefinition.ToProtoman());
        }

        public override FilterBankDefinition GetFilterBankDefinition(byte location)
        {
            return new FilterBankDefinition(location, Client.GetFilterBankDefinition(location));
        }

        public override void SetFilterBankDefinition(byte location, FilterBankDefinition definition)
        {
            Client.SetFilterBankDefinition(location, definition.ToProtoman());
        }

        public override uint StartRFSync(SyncRole role, double frequency_kHz, Boolean verify, UInt16 threshold, uint sync_ticks = 0)
        {
            // The frequency is sent in whole hertz: 12.5 kHz becomes 12500, and 1.0005 kHz becomes
            // 1000.5 and then 1000, since the cast to UInt64 drops the fraction.
            return Client.StartRFSync((Gardezo.IVACore.ProtoMan.SyncRole)role, (UInt64)(frequency_kHz * 1e3), verify, threshold, sync_ticks);
        }

        public override TransometerSyncState TransometerSyncState { get { return (TransometerSyncState)Client.GetTransometerSyncState(); } }

        public override uint SyncGetRxVerifyCount()
        {
            return Client.GetSyncVerifyTicks();
        }

        public override void SyncAdjustTimer(int count)
        {
            Client.SyncAdjustTimer(count);
        }

        public override void SetupCalibration(Gardezo.IVACommon.InstrumentState state, Gardezo.IVACommon.ADCParams adcParams)
        {
            Client.SetupCalibration(state.ToProtoman(), adcParams.ToProtoman());
        }

        public override MeasurementMode MeasurementMode
        {
            get { return (MeasurementMode)Client.GetMeasurementMode(); }
        }

        public override void StartMeasurement(MeasurementMode mode)
        {
            Client.StartMeasurement((Gardezo.IVACore.ProtoMan.MeasurementMode)mode);
        }

        public override void StopMeasurement()
        {
            Client.StopMeasurement();
        }

        public override UInt32 GetTimerCount()
        {
            return (Client.SyncGetTimer());
        }

        public override String SerialNumber
        {
            get { return Client.GetSerialNumber(); }
            set { Client.SetSerialNumber(value); }
        }

        public override String ModelNumber
        {
            get { return Client.GetPartNumber(); }
            set { Client.SetPartNumber(value); }
        }

        public override String BuildStandard
        {
            get { return Client.GetBuildStandard(); }
            set { Client.SetBuildStandard(value); }
        }

        public override ConfigurationVersions ConfigurationVersions
        {
            get
            {
                // Copies the three version fields field by field between the ProtoMan message and
                // the common type; the setter does the reverse.
                var versions = Client.GetConfigVersions();
                return new ConfigurationVersions
                {
                    Core = versions.Core,
                    State = versions.State,
                    Calibration = versions.Calibration
                };
            }
            set
            {
                var versions = new Gardezo.IVACore.ProtoMan.ConfigurationVersions
                {
                    Core = value.Core,
                    State = value.State,
                    Calibration = value.Calibration
                };
                Client.SetConfigVersions(versions);
            }
        }

        public override void Connect()
        {
            // Cleared here because a finished upload leaves the flag set; InternalConnect clears
            // it again once the client has opened.
            FirmwareUpdating = false;
            InternalConnect();
        }

        /// <summary>
        /// Connects under m_lock. Errors while creating or opening the client reset to Disconnected
        /// and are rethrown; an incompatible firmware version stops at VersionMismatch without
        /// polling; errors while loading configuration or calibration leave the instrument
        /// NotConfigured but still connected, polling and announced as connected.
        /// </summary>
        private void InternalConnect()
        {
            lock (m_lock)
            {
                // A reconnect is allowed while Rediscovering, which is how a Bluetooth firmware
                // update resumes even though the flags still report a connection.
                if (IsConnected && State != IVAState.Rediscovering)
                {
                    throw new InvalidOperationException("Cannot connect. Already connected");
                }

                if (m_connection == null)
                {
                    throw new InvalidOperationException("Cannot connect. No interface selected");
                }

                State = IVAState.Connecting;
                // Cleared first so a failed open can never leave the previous client in place.
                Client = null;

                try
                {
                    Log("Creating client");
                    Client = ProtoManFactory.CreateClient(m_connection.ConnectionString);

                    // Handle closed from bulkendpoint disconnect
                    Client.Closed += (s, e) => { if (e.Error) Disconnect(false, false, new ConnectionException(e.Message)); };

                    Log("Opening client");
                    FirmwareVersionInfo = Client.Open();

                    // On a version mismatch the method returns with Client open but without the
                    // finally block below, so no polling starts and no Connected event fires.
                    if (!Client.VersionInfo.IsCompatibleWith(FirmwareVersionInfo))
                    {
                        State = IVAState.VersionMismatch;
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Fail before connected
                    Client = null;
                    State = IVAState.Disconnected;
                    throw e; // rethrow for caller
                }

                State = IVAState.DownloadingCalibration;

                FirmwareUpdating = false;

                try
                {
                    Log("Loading configuration");

                    // Loading configuration, the factory calibration and the optional files all
                    // sit in one try, so a failure in any of them falls back to a default
                    // calibration.
                    LoadConfiguration(IVAResources.APP_RESOURCE_PROVIDER);

                    Log("Loading calibration");
                    Calibration.Factory.Load();

                    // The reference plane and transometer calibrations are optional local files; a
                    // missing file is skipped, not an error.
                    string osFile = OSLCalibrator.GetFileName(this);
                    if (File.Exists(osFile))
                    {
                        Calibration.ReferencePlane.Read(osFile);
                    }

                    osFile = TransometerCalibrator.GetFileName(this);

                    if (File.Exists(osFile))
                    {
                        Calibration.Transometer.Read(osFile);
                    }

                    Log("Connected");
                    State = IVAState.Connected;
                }
                catch (Exception)
                {
                    // Replaces whatever partial factory calibration was loaded with a default one
                    // tied to this instrument.
                    Calibration.Factory = new BaseCalibration(this);

                    State = IVAState.NotConfigured;
                }
                finally
                {
                    // Runs for both Connected and NotConfigured: it pushes the charge mode chosen
                    // while disconnected, then starts polling and raises Connected.
                    Client.SetChargingMode((Gardezo.IVACore.ProtoMan.ChargingMode)m_chargeMode);               
                    StartPolling();
                    FireConnected();
                }
            }
        }

        /// <summary>
        /// Stays Unknown until UpdateConnectionOption probes a USB connection; it is kept while
        /// disconnected and pushed to the unit on each connect.
        /// </summary>
        private ChargingMode m_chargeMode = ChargingMode.Unknown;

        public ChargingMode ChargeMode
        {
            get
            {
                return m_chargeMode;
            }
            set
            {
                m_chargeMode = value;

                // While disconnected the value is only stored; InternalConnect sends it once the
                // client is open.
                if (IsConnected)
                {
                    Client.SetChargingMode((Gardezo.IVACore.ProtoMan.ChargingMode)m_chargeMode);
                }
            }
        }

        public override void Disconnect(Boolean turnOff = false)
        {
            // The public path always closes the client and updates state; turnOff asks the unit to
            // power down before closing.
            Disconnect(true, turnOff);
        }

        /// <summary>
        /// closeClient false is used when the transport has already closed, and updateState false
        /// is used by firmware update so the state stays as set and no Disconnected event fires.
        /// Errors from stopping polling, turning off or closing are logged and swallowed, and
        /// Client is always set to null afterwards.
        /// </summary>
        private void Disconnect(Boolean closeClient, Boolean turnOff, Exception exception = null, Boolean updateState = true)
        {
            lock (m_lock)
            {
                // Already disconnected
                if (State < IVAState.Connected) return;

                if (updateState)
                {
                    State = IVAState.Disconnecting;
                }

                try
                {
                    // Polling is stopped before any turn-off or close command so the poll thread
                    // stops issuing commands on the client.
                    StopPolling();

                    if (turnOff)
                    {
                        Client.TurnOff();
                    }

                    if (closeClient)
                    {
                        Client.Close();
                    }
                }
                catch (Exception e)
                {
                    Log("Exception thrown while disconnecting from {0}. Ignoring.\n{1}", Identifier, e);
                }
                finally
                {
                    if (updateState)
                    {
                        State = IVAState.Disconnected;
                    }

                    // Fire even if already diconnected.
                    if (updateState)
                    {
                        FireDisconnected(exception);
                    }

                    // Cleared in finally, so the client is dropped even when stopping or closing
                    // threw.
                    Client = null;
                }
            }
        }

        /// <summary>
        /// Does nothing while the flag is set, so repeated calls start at most one poll thread; if
        /// the thread cannot start, the flag stays set and an error event is raised.
        /// </summary>
        public override void StartPolling()
        {
            if (!m_polling)
            {
                m_polling = true;

                // start new thread
                try
                {
                    m_pollThread = new Thread(ContinuousPoll);
                    m_pollThread.Start();
                }
                catch (Exception e)
                {
                    FireError("Failed to start polling thread", e);
                }
            }
        }

        /// <summary>
        /// Waits at most 5 seconds for the poll thread to finish; on timeout it returns anyway with
        /// the flag already cleared.
        /// </summary>
        public override void StopPolling()
        {
            try
            {
                if (m_polling)
                {
                    m_polling = false;
                    m_pollThread.Join(5000);
                }
            }
            catch (Exception e)
            {
                Log("Exception thrown while attempting to stop polling thread from {0}. Ignoring.\n{1}", Identifier, e);
            }
        }

        /// <summary>
        /// Returns null without touching anything when there is no open client; otherwise refreshes
        /// the main poll data, each synth and the diagnostics cache, raises the poll event, then
        /// checks alarms.
        /// </summary>
        public override IVAInfo Poll()
        {
            if (Client != null && Client.IsOpen())
            {
                m_info = new IVAInfo(Client.Poll());

                // Poll synth state
                foreach (SynthType synth in m_synths.Keys)
                {
                    m_synths[synth].PollInfo();
                }

                DiagnosticsPoll();

                // The event fires before the alarm check, so listeners see the poll data that
                // carried the over-range alarm.
                FirePollDataReceived();

                // An over-range alarm disconnects through the public path, closing the client
                // without turning the unit off.
                if (m_info.Alarms.Contains(AlarmFlags.OverRange))
                {
                    /* Trip. Shut down or we'll overheat */
                    Disconnect(false);
                }

                return m_info;
            }
            else
            {
                return null;
            }
        }

        public override DiagnosticsInfo DiagnosticsPoll()
        {
            // Besides returning the diagnostics, this overwrites the cached ADC values and the
            // four cached switch and enable states, so their getters reflect the unit as of the
            // latest poll.
            var diags = new DiagnosticsInfo(Client.DiagnosticsPoll());

            m_adcValues = diags.RawAdcValues;
            m_enableState = diags.EnableState;
            m_switchState = diags.SwitchState;
            m_filterBankSwitches = diags.FilterBankSwitches;
            m_sixPortSwitches = diags.SixPortSwitches;

            return diags; 
        }

        public Boolean Polling
        {
            get
            {
                return m_polling;
            }
        }

        /// <summary>
        /// Runs only if the client is open when the thread starts; otherwise the thread ends at
        /// once while m_polling stays set.
        /// </summary>
        private void ContinuousPoll()
        {
            if (Client != null && Client.IsOpen())
            {
                while (m_polling)
                {
                    try
                    {
                        Poll();
                        // Only consecutive failures count, since each successful poll resets the
                        // counter.
                        m_pollErrors = 0;

                        // The 700 ms pause follows successful polls only; after an exception the
                        // loop retries at once.
                        Thread.Sleep(700);
                    }
                    catch (ConnectionException)
                    {
                        // SKIP
                        // Closed.
                    }
                    catch (Exception ex)
                    {
                        // With 5 consecutive failures the loop queues a disconnect that reports
                        // the unit as unresponsive; the loop continues until that disconnect
                        // clears m_polling.
                        m_pollErrors++;
                        FireError("Polling exception", ex);

                        if (m_pollErrors >= 5)
                        {
                            // Start this on a new thread so the connection closes properly.   
                            Task.Run(() => Disconnect(true, false, new ConnectionException("Error_UnresponsiveIVA")));
                        }
                    }
                }
            }
        }

        public override void Identify(UInt16 timeout_ms)
        {
            Client.Identify(timeout_ms);
        }

        private void FireThroughputDataReceived(double kBps)
        {
            // The handler call is queued on Events instead of being run on the throughput test
            // thread.
            Events.Add(() => { ThroughputDataReceived?.Invoke(this, kBps); });
        }

        /// <summary>
        /// Polling is stopped and given 500 ms to settle so poll traffic does not mix with the test
        /// packets; the test thread then sets m_throughputTesting itself.
        /// </summary>
        public override void StartThroughputTest()
        {
            if (!m_throughputTesting)
            {
                // start new thread
                try
                {
                    StopPolling();
                    Thread.Sleep(500);
                    m_throughputTestingThread = new Thread(ContinuousThroughputTest);
                    m_throughputTestingThread.Start();
                }
                catch (Exception e)
                {
                    FireError("Failed to start throughput testing thread", e);
                }
            }
        }

        /// <summary>
        /// Clears the flag so the test loop ends after its current batch, waits up to 5 seconds for
        /// it, and restarts polling in finally even if the join threw.
        /// </summary>
        public override void StopThroughputTest()
        {
            if (m_throughputTesting)
            {
                try
                {
                    m_throughputTesting = false;
                    m_throughputTestingThread.Join(5000);
                }
                catch (Exception e)
                {
                    FireError("Failed to stop throughput testing thread", e);
                }
                finally
                {
                    StartPolling();
                }
            }
        }

        /// <summary>
        /// Each batch times DATA_LOOPS round trips and reports one rate. With the constants here a
        /// batch moves 150 words × 2 bytes × 2 directions × 20 loops = 12000 bytes, so a batch that
        /// takes 0.5 s reports 12000 / 1024 / 0.5 ≈ 23.4 kB/s.
        /// </summary>
        private void ContinuousThroughputTest()
        {
            double data, rtTime, kBps;
            DateTime start;
            m_throughputTesting = true;

            while (m_throughputTesting)
            {
                start = DateTime.Now;

                for (int i = 0; i < DATA_LOOPS; i++)
                {
                    ThroughputTestSend();
                    ThroughputTestReceive();
                }

                rtTime = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalSeconds;
                data = DATA_WORDS * 2 * 2; // 16-bit + 16-bit response
                data *= DATA_LOOPS; // Going out and back
                kBps = data / 1024 / rtTime; // kB/s

                FireThroughputDataReceived(kBps);
            }
        }

        /// <summary>
        /// Sends a fixed payload holding the counting pattern 0, 1, … 149, one value per 16-bit
        /// word.
        /// </summary>
        private Boolean ThroughputTestSend()
        {
            ushort[] dataOut = new ushort[DATA_WORDS]; 

            for (ushort i = 0; i < DATA_WORDS; i++)
            {
                dataOut[i] = i;
            }

            return Client.ThroughputTestSend(dataOut);
        }

        private Boolean ThroughputTestReceive()
        {
            // The reply content is not checked; this always returns true.
            Client.ThroughputTestReceive();

            return true;
        }

        /// <summary>
        /// Returns the date/time the calibration was stored on the attached iVA
        /// </summary>
        /// <returns></returns>
        public DateTime GetCalibrationStoredDate()
        {
            // Get file size
            var calData = Client.GetCalData();

            // A size of 0 means the unit holds no calibration, so there is no date worth
            // returning.
            if (calData.Size == 0)
            {
                throw new InvalidOperationException("No calibration loaded on the unit.");
            }

            // Compare the dates (UTC)
            var info = calData.Date;
            // The device date fields are read as UTC, matching the UTC file time ReadCalFile
            // compares against.
            return new DateTime((int)info.Year, (int)info.Month, (int)info.Day, (int)info.Hour, (int)info.Minute, (int)info.Second, DateTimeKind.Utc);
        }

        /// <summary>
        /// Keeps a local copy of the unit's calibration file up to date and returns it. The local
        /// file is reused only when it exists and both its UTC write time and its length match the
        /// unit's stored date and size; otherwise the whole file is downloaded and rewritten. A
        /// unit with no calibration, or any error while reading or writing, raises an exception.
        /// </summary>
        public override FileInfo ReadCalFile(String fileName)
        {
            System.Console.WriteLine("[CAL] Attempting to load cal file \"{0}\"", fileName);
            var retval = new FileInfo(fileName);

            // Get file size
            var calData = Client.GetCalData();

            if (calData.Size != 0)
            {
                // Read the file
                try
                {
                    var info = calData.Date;
                    DateTime deviceModified = new DateTime((int)info.Year, (int)info.Month, (int)info.Day, (int)info.Hour, (int)info.Minute, (int)info.Second, DateTimeKind.Utc);

                    retval.Refresh();

                    // The cache test is exact: a one-second difference in write time or any size
                    // difference forces a full download.
                    if (!retval.Exists || deviceModified != retval.LastWriteTimeUtc || calData.Size != retval.Length)
                    {
                        // iVA updated since we last connected
                        String status = "Loading calibration from unit.";

                        FireStatusUpdate(status, 0);
                        var start = DateTime.Now;
                        System.Console.WriteLine("[CAL] Reading {0} bytes from iVA", calData.Size);
                        byte[] data = new byte[calData.Size];

                        var cmd = new FileData();
                        uint offset = 0;

                        while (offset < data.Length)
                        {
                            // The unit returns a chunk for the requested offset; bytes past the
                            // declared size are dropped so the buffer never overruns.
                            cmd = Client.GetData(offset);
                            System.Console.WriteLine("[CAL] Read {0} bytes from offset {1}", cmd.Data.Length, cmd.Offset);

                            for (int i = 0; i < cmd.Data.Length; i++)
                            {
                                if (offset < data.Length)
                                {
                                    data[offset++] = cmd.Data[i];
                                }
                            }

                            // Progress is the percentage of bytes received: with a 10000-byte file
                            // and 2048 bytes read it reports 100 × 2048 / 10000 = 20.
                            FireStatusUpdate(status, (int)(100 * offset / data.Length));
                        }

                        double elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalSeconds;

                        System.Console.WriteLine("[CAL] Finished loading in {0:0.0}s, {1:0.0} KB/s. Writing to {2}", elapsed, (data.Length / 1e3 / elapsed), retval.FullName);

                        FireStatusUpdate("", 0);

                        // Write out the file
                        if (!retval.Directory.Exists)
                        {
                            retval.Directory.Create();
                        }

                        File.WriteAllBytes(retval.FullName, data);
                        // The local write time is set to the unit's stored date so the next call
                        // finds a match and skips the download.
                        File.SetLastWriteTimeUtc(retval.FullName, deviceModified);
                        // A new FileInfo is made so Exists and Length describe the file just
                        // written rather than the state first cached.
                        retval = new FileInfo(retval.FullName);
                        retval.Refresh();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading or saving is reported as invalid calibration, with
                    // the cause kept as the inner exception.
                    throw new Exception("The calibration on the unit is not valid.", ex);
                }
            }
            else
            {
                throw new Exception("No calibration available on the unit.");
            }

            // Checked again after the download so a file that still does not exist is reported
            // instead of returned.
            if (!retval.Exists)
            {
                // Did we fail reading the calibration from the unit?
                throw new Exception("No calibration available on the unit or locally");
            }

            return retval;
        }

        /// <summary>
        /// Stores a calibration file on the unit, or clears the stored calibration when fileInfo is
        /// null. The stored header is first reset to size 0, then the file is sent in blocks the
        /// size of the FileData buffer, and only once every block has gone out is the header
        /// rewritten with the real size and the factory calibration date.
        /// </summary>
        public override void WriteCalFile(FileInfo fileInfo)
        {
            byte[] fileBytes = new byte[0];
            bool clear = false;
            String status = "";

            if (fileInfo != null)
            {
                fileBytes = File.ReadAllBytes(fileInfo.FullName);

                // Write the file contents to the iVA
                System.Console.WriteLine("CAL: Serialized calibration is {0} bytes.", fileBytes.Length);
                status = "Writing calibration to unit.";
            }
            else
            {
                status = "Clearing calibration info...";
                clear = true;
            }

            // When clearing, the length is 0, so this check always passes.
            if (Client.GetCalStorageSize() < fileBytes.Length)
            {
                throw new InvalidOperationException("Calibration file is too large.");
            }

            FireStatusUpdate(status, 0);

            // Zero out iVA calibration data
            var setData = new CalData();

            // Until the final SetCalData below, the unit reports size 0, so an upload that stops
            // partway leaves no calibration rather than a partial one.
            setData.Size = 0;
            setData.Date = new DateTimeT();
            Client.SetCalData(setData);

            if (clear) 
            {
                FireStatusUpdate("Calibration Cleared", 0);
                return;
            }

            var data = new FileData();
            data.Section = MemorySection.Calibration;
            uint dataOffset = 0;

            // Bytes fill the buffer until it is full, then the block is sent. With a 256-byte
            // buffer, a 1000-byte file goes out as full blocks at offsets 0, 256 and 512, then a
            // final block at offset 768 holding 232 bytes and 24 zero bytes.
            for (int i = 0; i < fileBytes.Length; i++)
            {
                data.Data[dataOffset] = fileBytes[i];
                dataOffset++;

                if (dataOffset >= data.Data.Length)
                {
                    System.Console.WriteLine("CAL: Sending block of {0} bytes, offset = {1}", data.Data.Length, data.Offset);

                    // EndBlock is true on a full block only when that block ends exactly on the
                    // last byte of the file.
                    data.EndBlock = i == fileBytes.Length - 1;

                    // A busy unit is retried every 2 seconds with no retry limit.
                    while (!Client.A2_SendData(data))
                    {
                        // Wait 2 seconds
                        System.Console.WriteLine("CAL: iVA busy, retrying.");
                        System.Threading.Thread.Sleep(2000);
                    }

                    data.Offset += dataOffset;
                    dataOffset = 0;

                    // Progress uses the index of the byte that completed the block.
                    FireStatusUpdate(status, 100 * i / fileBytes.Length);
                }
            }

            // Push out last packet of data
            if (dataOffset > 0)
            {
                // Zero out the rest of the block
                while (dataOffset < data.Data.Length)
                {
                    data.Data[dataOffset] = 0;
                    dataOffset++;
                }

                data.EndBlock = true;

                System.Console.WriteLine("CAL: Sending final block of {0} bytes, offset = {1}", data.Data.Length, data.Offset);

                while (!Client.A2_SendData(data))
                {
                    // Wait 2 seconds
                    System.Console.WriteLine("CAL: iVA busy, retrying.");
                    System.Threading.Thread.Sleep(2000);
                }
            }

            // The size is written last, together with a date built from the factory calibration
            // date, and ReadCalFile later compares that date and size with its local copy.
            setData.Size = (uint)fileBytes.Length;

            var date = new DateTimeT();
            date.Year = (UInt16)this.Calibration.Factory.CalDate.Year;
            date.Month = (byte)this.Calibration.Factory.CalDate.Month;
            date.Day = (byte)this.Calibration.Factory.CalDate.Day;
            date.Hour = (byte)this.Calibration.Factory.CalDate.Hour;
            date.Minute = (byte)this.Calibration.Factory.CalDate.Minute;
            date.Second = (byte)this.Calibration.Factory.CalDate.Second;

            setData.Date = date;
            Client.SetCalData(setData);

            FireStatusUpdate("", 0);
            System.Console.WriteLine("CAL: Stored {0} bytes to iVA", setData.Size);
        }

        public override void FirmwareUpload(FileInfo fileInfo, bool reconnect = false)
        {
            // Opens the file for reading and never updates the bootloader from this overload; the
            // stream is closed when the upload task's BinaryReader is disposed.
            FirmwareUpload(new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read), reconnect, false);
        }

        /// <summary>
        /// Runs on a background task and returns at once. It parses the image into named sections,
        /// checks the header, writes the program code into the partition not currently in use,
        /// verifies it when the firmware supports that, and writes the boot data last. It then
        /// resets the unit, disconnects and, if asked, reconnects either by Bluetooth rediscovery
        /// or directly. Any failure raises an error event and skips the reconnect.
        /// </summary>
        public void FirmwareUpload(System.IO.Stream stream, bool reconnect = false, bool updateBootloader = false)
        {
            State = IVAState.UploadingFirmware;

            FirmwareUpdating = true;
           
            Task.Run(() =>
            {
                try
                {
                    // Firmware with a protocol version below 10 cannot be updated this way.
                    if (FirmwareVersionInfo.ProtocolVersion < 10)
                    {
                        throw new Mirotix.Platform.ProtoMan.VersionException("The version of firmware on the iVA needs to be mannually reprogrammed.");
                    }
                    else
                    {
                        StopPolling();

                        Dictionary<string, ImageSection> sections = new Dictionary<string, ImageSection>(); ;

                        // Read entire stream into memory
                        using (var reader = new BinaryReader(stream))
                        {
                            // Each record is a 1-byte name length, the ASCII name, a 64-bit
                            // location, a 64-bit instruction count, a 1-byte bytes-per-instruction
                            // and then count × bytes-per-instruction data bytes. A section
                            // "Header" with 10 instructions of 4 bytes has 40 data bytes and takes
                            // 1 + 6 + 8 + 8 + 1 + 40 = 64 bytes in the image.
                            while (reader.BaseStream.Position < reader.BaseStream.Length)
                            {
                                var section = new ImageSection();

                                byte nameLength = reader.ReadByte();
                                section.Name = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(nameLength));
                                section.Location = reader.ReadUInt64();
                                section.InstructionLength = reader.ReadUInt64();
                                section.BytesPerInstruction = reader.ReadByte();
                                int byteCount = (int)(section.InstructionLength * section.BytesPerInstruction);
                                section.Data = reader.ReadBytes(byteCount);

                                // Dictionary.Add throws on a duplicate section name, which fails
                                // the whole upload.
                                sections.Add(section.Name, section);
                            }
                        }

                        String serialNo = "";

                        if (sections.Keys.Contains("Header"))
                        {
                            // Bytes 4 through 19 of the header are read as ASCII text and must
                            // contain "iVA".
                            serialNo = System.Text.Encoding.ASCII.GetString(sections["Header"].Data, 4, 16);
                        }
                        else
                        {
                            throw new Exception("Missing header in image file");
                        }

                        // Verify this iVA is supported
                        if (!serialNo.Contains("iVA"))
                        {
                            throw new Exception("Invalid firmware image file for iVA");
                        }

                        var partition = Client.A1_GetProgramPartition();

                        // Update boot data so iVA will boot to the new code we are programming.
                        if (sections.Keys.Contains("BootData"))
                        {
                            var section = sections["BootData"];
                            // Byte 0 of the boot data chooses the partition to boot next: when the
                            // unit is running partition 0 it is set to 1, and otherwise to 0.
                            section.Data[0] = (partition == 0) ? (byte)1 : (byte)0;

                            // Boot data version string
                            String bootData = null;
                            // Reads the version text from byte 2 onward, stopping at the first 0
                            // or 255 byte.
                            for (uint i = 2; i < section.Data.Length; i++)
                            {
                                if (section.Data[i] == 255 || section.Data[i] == 0)
                                {
                                    break;
                                }

                                bootData += System.Text.Encoding.ASCII.GetString(section.Data, (int)i, 1);
                            }
                        }
                        else
                        {
                            throw new Exception("Missing boot data in image file");
                        }

                        // Get the code for the alternate partition
                        String codeSection = (partition == 0) ? "ProgramCode2" : "ProgramCode1";
                        Console.WriteLine("FW Update: Current partition is {0}, using image {1}", partition, codeSection);

                        // The bootloader is written only when asked for, when the image has a
                        // "Boot" section and when the firmware protocol is 24 or later; it is
                        // rewritten until the checksums agree, and any exception is logged and the
                        // update carries on.
                        if (updateBootloader && sections.Keys.Contains("Boot") && FirmwareVersionInfo.ProtocolVersion >= 24)
                        {
                            try
                            {
                                bool validated = false;

                                while (!validated)
                                {
                                    string sectionName = "Boot";
                                 
                                    ulong checksum_write = WriteMemorySection(sections[sectionName], MemorySection.Bootloader);
                                    ulong checksum_verify = Client.A3_VerifyData(MemorySection.Bootloader, checksum_write, sections[sectionName].InstructionLength);
                                    
                                    Console.WriteLine("{0} written. Checksums {1:X8}:{2:X8}", sectionName, checksum_write, checksum_verify);

                                    if (checksum_write == checksum_verify)
                                    {
                                        validated = true;
                                    }
                                    else
                                    {
                                        Console.WriteLine("{0} - invalid checksum, retrying...", sectionName);
                                    }
                                }
                            }
                            catch
                            {
                                Console.WriteLine("Could not update boot section");
                            }
                        }

                        // Write and verify code section
                        ulong checksum = WriteMemorySection(sections[codeSection], MemorySection.IVTJump);
                        FireStatusUpdate("Verifying new firmware", -1);
                        ulong verify;

                        // Firmware with a protocol below 12 has no verify command, so the written
                        // checksum is taken as verified.
                        if (FirmwareVersionInfo.ProtocolVersion < 12)
                        {
                            // no verify command
                            verify = checksum;
                            Console.WriteLine("{0} written. Not verified", codeSection);
                        }
                        else
                        {
                            verify = Client.A3_VerifyData(MemorySection.IVTJump, checksum, sections[codeSection].InstructionLength);
                            Console.WriteLine("{0} written. Checksums {1:X8}:{2:X8}", codeSection, checksum, verify);
                        }

                        if (checksum == verify)
                        {
                            // Write boot data last so any error in the previous step leaves the
                            // boot data unchanged and will continue to boot to the original code
                            WriteMemorySection(sections["BootData"], MemorySection.BootData);                            
                        }
                        else
                        {
                            throw new Exception("Failed to validate " + codeSection);
                        }
                    }

                    FireStatusUpdate("Firmware updated, " + (reconnect ? "reconnecting..." : "please reconnect"), 0);

                    try
                    {
                        // From here on out we don't care if the client is left alive.
                        Client.IssueReset();

                        // Over Bluetooth, when the manager accepts the device update, the
                        // instrument disconnects without changing its state, then waits 5 seconds
                        // and waits for rediscovery; UpdateConnectionOption then reconnects once
                        // the device shows up again.
                        if (reconnect && m_connection.Type == ConnectionType.Bluetooth && IVAManager.StartDeviceUpdate(Identifier))
                        {
                            Disconnect(true, false, null, false);

                            Thread.Sleep(5000);

                            State = IVAState.Rediscovering;
                            IVAManager.StartDiscovery(null);
                        }
                        else
                        {
                            Disconnect(true, false);
                            Thread.Sleep(5000);
                        }
                    }
                    catch { }
                }
                catch (Exception e)
                {
                    FireError("Update Failed", e);
                    return;
                }

                // Finally - update state
                if (reconnect && State != IVAState.Rediscovering)
                {
                    try
                    {
                        Connect();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Sends one image section to the given memory section in buffer-sized blocks, padding the
        /// final block with zeros, and returns a CRC64 of the image bytes starting from 0. Each
        /// block gets six attempts with 2-second waits before it throws, and the method waits 2
        /// seconds after the last block.
        /// </summary>
        private ulong WriteMemorySection(ImageSection imgSec, MemorySection memSec)
        {
            String status = "";

            System.Console.WriteLine("FW Update: Section {0} is {1} bytes.", imgSec.Name, imgSec.Data.Length);
            status = string.Format("Uploading new firmware - {0}...", imgSec.Name);

            FireStatusUpdate(status, 0);

            var data = new FileData();
            data.Offset = 0;
            data.Section = memSec;

            uint dataOffset = 0;

            var validator = new CRC64();
            validator.CRC = 0;

            for (uint i=0; i<imgSec.Data.Length; i++)
            {
                validator.Update(imgSec.Data[i]);
                data.Data[dataOffset] = imgSec.Data[i];
                dataOffset++;

                if (dataOffset >= data.Data.Length)
                {
                    System.Console.WriteLine("FW Update: Sending block of {0} bytes, offset = {1}", data.Data.Length, data.Offset);

                    // EndBlock is set on a full block only when it ends on the section's last
                    // byte; otherwise the padded final block carries it.
                    data.EndBlock = i == imgSec.Data.Length - 1;
                    int retries = 5;

                    while (!Client.A2_SendData(data))
                    {
                        // Counts 5, 4, 3, 2, 1 as retries, so the sixth failed send throws.
                        if (retries-- > 0)
                        {
                            System.Console.WriteLine("FW Update: iVA busy, retrying.");
                            System.Threading.Thread.Sleep(2000);
                        }
                        else
                        {
                            throw new Exception(string.Format("Could not update section: {0}", imgSec.Name));
                        }
                    }

                    data.Offset += dataOffset;
                    dataOffset = 0;

                    FireStatusUpdate(status, (int)(100 * i / imgSec.Data.Length));
                }
            }

            // Push out last packet of data
            if (dataOffset > 0)
            {
                // Zero out the rest of the block
                while (dataOffset < data.Data.Length)
                {
                    data.Data[dataOffset] = 0;
                    dataOffset++;
                }

                data.EndBlock = true;

                System.Console.WriteLine("FW Update: Sending final block of {0} bytes, offset = {1}", data.Data.Length, data.Offset);

                var retries = 0;

                while (!Client.A2_SendData(data))
                {
                    // Also allows five retries, so the sixth failed attempt at the final block
                    // throws.
                    if (++retries > 5)
                    {
                        throw new Exception("Firmware update failed! Restart unit and try upload again");
                    }
                    // Wait 2 seconds
                    System.Console.WriteLine("FW Update: iVA busy, retrying.");
                    System.Threading.Thread.Sleep(2000);
                }
            }

            System.Console.WriteLine("FW Update: Stored {0} bytes to iVA in section {1}", imgSec.Data.Length, imgSec.Name);

            // Pauses 2 seconds before the caller verifies or moves on.
            System.Threading.Thread.Sleep(2000);

            return validator.CRC;
        }

        public void SetCommunicationMode(CommunicationMode mode)
        {
            Client.SetCommunicationMode((Gardezo.IVACore.ProtoMan.CommunicationMode)mode);
        }

        public override void BluetoothSync()
        {
            // A failed sync is raised as an IVAException naming the unit's serial number, which is
            // itself read from the unit.
            if (!Client.BluetoothSync())
            {
                throw new IVAException(SerialNumber + " failed Bluetooth sync.");
            }
        }

        public override void GetPiconetClock()
        {
            var timestamp = Client.GetPiconetClock();
            // Prints the send ticks, receive ticks, round trip and piconet value tab-separated,
            // one line per call.
            Console.WriteLine("{0}\t{1}\t{2}\t{3}", timestamp.SendTicks, timestamp.ReceiveTicks, timestamp.RoundTrip, timestamp.PiconetValue);
        }

        /// <summary>
        /// Records or removes a USB or Bluetooth connection route under a lock on the option map,
        /// raising added, updated or removed events. A discovered USB route also sets the charge
        /// mode from a port test, and rediscovering a known route while Rediscovering triggers the
        /// reconnect after a firmware update.
        /// </summary>
        internal override void UpdateConnectionOption(ConnectionInfo info, Boolean discovered)
        {
            lock (m_connectionOptions)
            {
                if (info.Type != Mirotix.Platform.ProtoMan.ConnectionType.USB && info.Type != Mirotix.Platform.ProtoMan.ConnectionType.Bluetooth)
                {
                    // Every other connection type is rejected before the map is touched.
                    throw new NotSupportedException(info.Type + " connections are unsupported in the iVA");
                }

                if (discovered)
                {

                    try
                    {
                        if (info.Type == Mirotix.Platform.ProtoMan.ConnectionType.USB)
                        {
                            // Test for charging capabilities on USB port
                            var ft = Gardezo.FTDISharp.FTUSB.CreateBySerialNumber(Identifier);
                            // If the device opens and accepts the bit mode, the port is taken to
                            // support standard charging; any exception in that sequence falls back
                            // to low charging. Bluetooth routes leave the charge mode unchanged.
                            ft.Open();
                            ft.SetBitMode(0xF8, Gardezo.FTDISharp.FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                            ft.Close();

                            ChargeMode = ChargingMode.Standard;
                        }
                    }
                    catch 
                    {
                        ChargeMode = ChargingMode.Low;
                    }

                    // Add/Update
                    if (!m_connectionOptions.ContainsKey(info.Type))
                    {
                        m_connectionOptions.Add(info.Type, info);
                        FireConnectionOptionAdded(info.Type);
                    }
                    else
                    {
                        m_connectionOptions[info.Type] = info;

                        // This is where a Bluetooth firmware update resumes: discovery is paused,
                        // given 500 ms, and Connect runs on the refreshed connection while the
                        // lock is still held.
                        if (State == IVAState.Rediscovering)
                        {
                            IVAManager.PauseDiscovery();
                            Thread.Sleep(500);
                            Connect();

                        }

                        FireConnectionOptionUpdated(info.Type);
                    }
                }
                else
                {
                    // Remove
                    if (m_connectionOptions.ContainsKey(info.Type))
                    {
                        if (info.Type == Mirotix.Platform.ProtoMan.ConnectionType.USB)
                        {
                            // Losing USB makes the charge mode Unknown again, since charging
                            // capability was only known from the USB probe.
                            ChargeMode = ChargingMode.Unknown;
                        }

                        m_connectionOptions.Remove(info.Type);
                        FireConnectionOptionRemoved(info.Type);
                    }
                }
            }
        }
       
        /// <summary>
        /// One parsed record from a firmware image: its name, location, instruction count, bytes
        /// per instruction and raw data.
        /// </summary>
        public class ImageSection
        {
            public String Name;
            public UInt64 Location;
            public UInt64 InstructionLength;
            public byte BytesPerInstruction;
            public byte[] Data;
        }
    }
}
