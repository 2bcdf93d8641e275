/*
 * Stands in for a real instrument by replaying recorded files. The nested StreamFactory finds one
 * simulated device per subdirectory of its directory and gives each one a connection string naming
 * the factory and that subdirectory. Connect parses that string and has the simulated
 * reflectometer load the calibration recordings and the cal kit, which also loads the DUT and IF
 * filter recordings into the simulated sweeper. It then creates a client, loads configuration and
 * polls once before raising Connected. Most other hardware calls store values, return fixed zeros,
 * Idle or null, or do nothing, so the shared measurement classes can run without a device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.ProtoMan;
using Mirotix.Platform.Resources;
using IO = System.IO;

namespace Gardezo.IVACore
{
    public class SimulatedIVA : AbstractIVA
    {
        // Constants
        public const string SIMULATOR_MODEL_NUMBER = "iVA-SIM";

        // Constructor(s)----------------------------------------------------------------------------------------------
        public SimulatedIVA(string identifier, ConnectionInfo connectionInfo) : base(identifier, connectionInfo)
        {
            // The device identifier doubles as the serial number, which Identify prints.
            SerialNumber = Identifier;
            ModelNumber = SIMULATOR_MODEL_NUMBER;
            BuildStandard = "A";
            FirmwareVersionInfo = new Mirotix.Platform.ProtoMan.VersionInfo("0;;0;1.2.3");

            // Each part gets this instance. Connect casts Reflectometer to SimulatedReflectometer
            // and that class casts Sweeper to SimulatedSweeper, so the simulation loads only
            // through these simulated types.
            m_sweeper = new SimulatedSweeper(this);
            m_transmitter = new SimulatedTransmitter(this);
            m_receiver = new SimulatedReceiver(this);
            // Only the local oscillator and stimulus synths exist, and the dictionary is
            // read-only, so no synth can be added later.
            m_synths = new ReadOnlyDictionary<SynthType, AbstractSynth>(
                new Dictionary<SynthType, AbstractSynth>()
                {
                    { SynthType.LocalOsc, new SimulatedSynth(this, SynthType.LocalOsc) },
                    { SynthType.Stimulus, new SimulatedSynth(this, SynthType.Stimulus) }
                }
            );
            m_reflectometer = new SimulatedReflectometer(this);
            // Transometer and Spectrometer are not simulated types; they work through this
            // instance's simulated parts.
            m_transometer = new Transometer(this);
            m_spectrometer = new Spectrometer(this);
        }

        // Overrides---------------------------------------------------------------------------------------------------
        public override void Connect()
        {
            // Connecting an instance that is already connected does nothing.
            if (!IsConnected)
            {
                try
                {
                    // This is thrown inside the try, so it reaches the caller wrapped in a
                    // ConnectionException, with State left Disconnected.
                    if (m_connection == null)
                        throw new InvalidOperationException("Cannot connect. No interface selected");

                    State = IVAState.Connecting;

                    // The connection string has the form that StreamFactory.StartDiscovery builds:
                    // Stream=<factory name>;Directory=<simulation directory>.
                    ConnectionParameters parameters = new ConnectionParameters(m_connection.ConnectionString);

                    // The Stream value selects the stream factory by name, and its resource
                    // provider then serves the simulation files and the cal kit.
                    StreamFactory streamFactory = IVAManager.GetStreamFactory(parameters.GetString("Stream")) as StreamFactory;
                    SimulatedReflectometer simReflectometer = Reflectometer as SimulatedReflectometer;

                    string directory = parameters.GetString("Directory");
                    // The cal kit path is relative, so it resolves through the same resource
                    // provider as the recordings.
                    string calKit = Path.Combine("CalKits", "FivePort", "Simulation");

                    State = IVAState.DownloadingCalibration;

                    // Load reads the five standard sweeps, reads the cal kit, calibrates, and then
                    // loads DUT.xml and IFFilter.xml into the sweeper. It returns false at the first
                    // step that fails.
                    if (simReflectometer.Load(streamFactory.ResourceProvider, directory, calKit))
                    {
                        // The client is built with null arguments; Disconnect sets Client back to
                        // null.
                        Client = new ProtoMan.Client(null, false, null);
                        ConfigurationVersions = new ConfigurationVersions() {Core = "0", Calibration = "0", State = "0" };

                        // Configuration loads before Poll and before Connected fires, so listeners
                        // see a configured instance with polled info.
                        LoadConfiguration(IVAResources.APP_RESOURCE_PROVIDER);
                        Poll();

                        State = IVAState.Connected;
                        FireConnected();
                    }
                    else
                    {
                        // The catch below replaces this state with Disconnected, so a failed load
                        // never leaves NotConfigured behind.
                        State = IVAState.NotConfigured;
                        throw new IVAException("Failed to setup simulation");
                    }
                }
                catch (Exception e)
                {
                    // Every failure on the way ends here, including the one thrown above, with the
                    // original exception kept as the inner exception.
                    State = IVAState.Disconnected;
                    throw new ConnectionException("Failed to connect to IVA", e);
                }
            }
        }

        /// <summary>
        /// turnOff is ignored. Disconnected fires only when the instance was connected, and it
        /// fires with null because there is no error to report.
        /// </summary>
        public override void Disconnect(bool turnOff = false)
        {
            if (IsConnected)
            {
                State = IVAState.Disconnecting;
                Client = null;
                State = IVAState.Disconnected;

                FireDisconnected(null);
            }
        }

        /// <summary>
        /// No EEPROM exists, so the count is always zero.
        /// </summary>
        public override uint EEPROMWriteCount
        {
            get { return 0; }
        }

        /// <summary>
        /// These settings are plain stored properties; setting them changes nothing else.
        /// </summary>
        public override EnableState EnableState { get; set; }
        public override SwitchState SwitchState { get; set; }
        public override FilterBankSwitches FilterBankSwitches { get; set; }
        public override SixPortSwitches SixPortSwitches { get; set; }
        public override ADCParams ADCParams { get; set; }
        public override ADCMode ADCMode { get; set; }
        public override float CorrectionPPM { get; set; }
        public override InstrumentState InstrumentState
        { get; set; }

        /// <summary>
        /// The simulated instrument holds no state or filter bank definitions: the getters return
        /// null and the setters do nothing.
        /// </summary>
        public override InstrumentStateDefinition GetInstrumentStateDefinition(InstrumentState instrumentState)
        {
            return null;
        }

        public override void SetInstrumentStateDefinition(InstrumentStateDefinition instrumentStateDefinition)
        {

        }

        public override FilterBankDefinition GetFilterBankDefinition(byte location)
        {
            return null;
        }

        public override void SetFilterBankDefinition(byte location, FilterBankDefinition definition)
        {

        }

        /// <summary>
        /// No sync starts, and the returned tick value is 0.
        /// </summary>
        public override uint StartRFSync(SyncRole role, double frequency_kHz, bool verify, ushort threshold, uint sync_ticks = 0)
        {
            return 0;
        }
        public override TransometerSyncState TransometerSyncState
        {
            get
            {
                return TransometerSyncState.Idle;
            }
        }

        /// <summary>
        /// Always returns 0 ticks, because the simulated instrument has no sync timer.
        /// </summary>
        public override uint SyncGetRxVerifyCount()
        {
            return 0;
        }

        public override uint GetTimerCount()
        {
            return 0;
        }

        public override void SyncAdjustTimer(int count)
        {

        }

        public override void BluetoothSync()
        {

        }

        public override void GetPiconetClock()
        {

        }

        public override void SetupCalibration(InstrumentState state, ADCParams adcParams)
        {

        }

        /// <summary>
        /// Stays Idle even after StartMeasurement, which does nothing.
        /// </summary>
        public override MeasurementMode MeasurementMode
        {
            get
            {
                return MeasurementMode.Idle;
            }
        }

        public override void StartMeasurement(MeasurementMode mode)
        {

        }

        public override void StopMeasurement()
        {

        }

        public override string SerialNumber { get; set; }
        public override string ModelNumber { get; set; }
        public override string BuildStandard { get; set; }
        public override ConfigurationVersions ConfigurationVersions { get; set; }

        public override void StartThroughputTest()
        {

        }

        public override void StopThroughputTest()
        {

        }

        /// <summary>
        /// Returns a FileInfo for the name as given. No file is read or checked, and WriteCalFile
        /// below writes nothing.
        /// </summary>
        public override IO.FileInfo ReadCalFile(string fileName)
        {
            return new IO.FileInfo(fileName);
        }

        public override void WriteCalFile(IO.FileInfo fileInfo)
        {

        }

        public override void FirmwareUpload(IO.FileInfo fileInfo, bool reconnect = false) { }

        public override void StartPolling() { }
        public override void StopPolling() { }

        /// <summary>
        /// Poll reports a unit with no readings: no battery level, alarms or temperatures.
        /// DiagnosticsPoll returns null.
        /// </summary>
        public override IVAInfo Poll()
        {
            // A new info object replaces m_info on each call.
            m_info = new IVAInfo(new ProtoMan.Info() { ControlBoardTemp_C = new ProtoMan.ValidatedInt16(), ReceiverTemp_C = new ProtoMan.ValidatedInt16() });
            return m_info;
        }

        public override DiagnosticsInfo DiagnosticsPoll()
        {
            return null;
        }

        public override void Identify(ushort timeout_ms)
        {
            // Only writes to the console; timeout_ms is ignored.
            Console.WriteLine("[SimulatedIVA {0}] FLASH! FLASH! FLASH!", SerialNumber);
        }

        internal override void UpdateConnectionOption(ConnectionInfo info, bool discovered)
        {
            // When discovery no longer finds this device it disconnects; being found again does
            // not reconnect it.
            if(!discovered)
                Disconnect(false);
        }

        // Classes-----------------------------------------------------------------------------------------------------
        public class StreamFactory : AbstractStreamFactory
        {
            // Constants
            public const string DEFAULT_STREAM_NAME = "simulatediva";

            // Variable(s)
            private IResourceProvider m_resourceProvider = null;
            /// <summary>
            /// The directory whose subdirectories are the simulated devices.
            /// </summary>
            private string m_directory = null;

            // Constructor(s)------------------------------------------------------------------------------------------
            public StreamFactory(IResourceProvider resourceProvider, string directory, string name = DEFAULT_STREAM_NAME)
                : base(name)
            {
                m_resourceProvider = resourceProvider;
                m_directory = directory;
            }

            // Properties----------------------------------------------------------------------------------------------
            public IResourceProvider ResourceProvider { get { return m_resourceProvider; } }

            // Overrides-----------------------------------------------------------------------------------------------
            public override void StartDiscovery()
            {
                // A missing directory finds no devices and raises no error.
                if (m_resourceProvider.DirectoryExists(m_directory))
                {
                    IEnumerable<string> directories = m_resourceProvider.GetDirectories(m_directory);
                    // Each subdirectory becomes a device named by its last path part. For example,
                    // with the default name, subdirectory Sims/UnitA is reported as UnitA with
                    // parameters Stream=simulatediva;Directory=Sims/UnitA.
                    foreach (string directory in directories)
                    {
                        string parameters = string.Format("Stream={0};Directory={1}",
                            Name, directory);

                        FireDeviceDiscovered(
                            Path.GetFileName(directory),
                            ConnectionType.Simulation,
                            parameters);
                    }
                }
            }

            /// <summary>
            /// Discovery is the single pass in StartDiscovery, so there is nothing to stop.
            /// </summary>
            public override void StopDiscovery() { }

            public override Mirotix.Platform.ProtoMan.Stream Create(ConnectionParameters parameters)
            {
                // Simulated devices have no stream; Connect reads files through ResourceProvider
                // and does not call Create.
                throw new InvalidOperationException();
            }
        }
    }
}
