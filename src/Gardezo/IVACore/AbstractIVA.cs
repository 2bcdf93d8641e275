/*
 * Provides the shared core that concrete instrument classes build on. Transport-specific
 * operations stay abstract, while this base keeps the current IVAState, a table of connection
 * options keyed by ConnectionType, the loaded IVAConfiguration and two battery alarms. Setting
 * ConnType disconnects, swaps the active ConnectionInfo and resets State, and Connect(type) does
 * this before calling Connect. LoadConfiguration picks an XML file from the model and core version
 * and assigns it through Configuration, which also rearms the alarms. Most notifications are added
 * to the Events queue, whose unhandled exceptions return through Error; connection-option
 * notifications are raised directly on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Gardezo.IVACommon;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Resources;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.IVACore
{
    public abstract class AbstractIVA
    {
        public delegate void StateChangedHandler(AbstractIVA iva, Gardezo.IVACommon.IVAState from, Gardezo.IVACommon.IVAState to);
        public delegate void ConnectionOptionChangedHandler(AbstractIVA iva, ConnectionType type);
        public delegate void StatusUpdateHandler(AbstractIVA sender, String description, int progress);

        /// <summary>
        /// Backing field for State; it is changed only through the State setter, so StateChanged
        /// fires on every transition.
        /// </summary>
        private IVAState m_state;

        protected Logger m_logger;
        protected ConnectionInfo m_connection;
        protected IVAInfo m_info;
        protected RawADCValues m_adcValues;
        protected AbstractSweeper m_sweeper;
        protected AbstractTransmitter m_transmitter;
        protected AbstractReceiver m_receiver;
        protected ReadOnlyDictionary<SynthType,AbstractSynth> m_synths;
        protected Calibration m_calibration;
        protected AbstractReflectometer m_reflectometer;
        protected AbstractTransometer m_transometer;
        protected Spectrometer m_spectrometer;
        protected IVAConfiguration m_configuration;
        protected readonly Alarm m_batteryWarningAlarm;
        protected readonly Alarm m_batteryShutdownAlarm;

        public abstract InstrumentState InstrumentState { get; set; }

        public abstract InstrumentStateDefinition GetInstrumentStateDefinition(InstrumentState instrumentState);

        public abstract void SetInstrumentStateDefinition(InstrumentStateDefinition instrumentStateDefinition);

        public abstract FilterBankDefinition GetFilterBankDefinition(byte location);

        public abstract void SetFilterBankDefinition(byte location, FilterBankDefinition definition);

        public abstract uint StartRFSync(SyncRole role, double frequency_kHz, bool verify, ushort threshold, uint sync_ticks = 0);

        public abstract TransometerSyncState TransometerSyncState { get; }

        public abstract uint SyncGetRxVerifyCount();

        public abstract void SyncAdjustTimer(int count);

        public abstract void SetupCalibration(InstrumentState state, ADCParams adcParams);

        public abstract MeasurementMode MeasurementMode { get; }

        public abstract void StartMeasurement(MeasurementMode mode);

        public abstract void StopMeasurement();

        public abstract uint GetTimerCount();

        public abstract string SerialNumber { get; set; }

        public abstract string ModelNumber { get; set; }

        public abstract string BuildStandard { get; set; }

        public abstract ConfigurationVersions ConfigurationVersions { get; set; }

        public abstract void StartThroughputTest();

        public abstract void StopThroughputTest();

        public abstract FileInfo ReadCalFile(string fileName);

        public abstract void WriteCalFile(FileInfo fileInfo);

        public abstract void FirmwareUpload(FileInfo fileInfo, bool reconnect = false);

        public abstract void Connect();

        public abstract void Disconnect(bool turnOff = false);

        public abstract uint EEPROMWriteCount { get; }

        public abstract EnableState EnableState { get; set; }

        public abstract FilterBankSwitches FilterBankSwitches { get; set; }

        public abstract SixPortSwitches SixPortSwitches { get; set; }

        public abstract SwitchState SwitchState { get; set; }

        public abstract ADCParams ADCParams { get; set; }

        public abstract ADCMode ADCMode { get; set; }

        public abstract float CorrectionPPM { get; set; }

        public abstract void StartPolling();

        public abstract void StopPolling();

        public abstract IVAInfo Poll();

        public abstract DiagnosticsInfo DiagnosticsPoll();

        public abstract void Identify(ushort timeout_ms);

        internal abstract void UpdateConnectionOption(ConnectionInfo info, bool discovered);

        public abstract void BluetoothSync();

        public abstract void GetPiconetClock();

        public event EventHandler Connected;
        public event EventHandler<ExceptionEventArgs> Disconnected;
        public event EventHandler<ExceptionEventArgs> Error;
        public event StateChangedHandler StateChanged;
        public event ConnectionOptionChangedHandler ConnectionOptionAdded;
        public event ConnectionOptionChangedHandler ConnectionOptionUpdated;
        public event ConnectionOptionChangedHandler ConnectionOptionRemoved;
        public event ConnectionOptionChangedHandler ConnectionTypeChanged;
        public event StatusUpdateHandler StatusUpdate;
        public event EventHandler PollDataReceived;

        /// <summary>
        /// Holds at most one ConnectionInfo per ConnectionType, ordered by type. Every public
        /// reader and the ConnType setter lock on this object, so subclasses adding or removing
        /// entries should take the same lock.
        /// </summary>
        protected SortedList<ConnectionType, ConnectionInfo> m_connectionOptions = new SortedList<ConnectionType, ConnectionInfo>();

        public AbstractIVA(string identifier, ConnectionInfo connection)
        {
            m_state = IVAState.Disconnected;

            this.Identifier = identifier;
            m_connection = connection;
            // The initial connection is registered as an option so that later ConnType changes can
            // switch back to it.
            m_connectionOptions[connection.Type] = connection;

            Events = new ActionQueue();
            m_logger = new Logger((StreamWriter)null, true);

            m_calibration = new Calibration(this);
            m_batteryWarningAlarm = new Alarm(this);
            m_batteryShutdownAlarm = new Alarm(this);
           
            // Exceptions thrown by queued handler actions are reported to subscribers of Error
            // instead of being lost inside the queue.
            Events.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The delegate is copied to a local so that an unsubscription between the null check
            // and the call cannot cause a null invocation; the other raisers use the same pattern.
            EventHandler<ExceptionEventArgs> error = Error;
            if (error != null)
            {
	            error(this, new ExceptionEventArgs(new IVAException("Unhandled event exception", (Exception)e.ExceptionObject)));
            }            
        }

        public string Identifier { get; private set; }

        public IVAState State
        {
            get { return m_state; }
            protected set
            {
                // Setting the same state again is ignored, so handlers see only real transitions
                // and receive both the previous and the new value.
                if (value != m_state)
                {
                    IVAState prevState = m_state;

                    m_state = value;

                    StateChangedHandler handler = StateChanged;
                    if (handler != null)
                        handler(this, prevState, m_state);
                }
            }
        }

        public bool FirmwareUpdating { get; protected set; }

        public ActionQueue Events { get; private set; }            

        /// <summary>
        /// Keeps only the first two dash-separated parts of ModelNumber: "A-B-C-D" becomes "A-B",
        /// and a value with no dash is returned unchanged.
        /// </summary>
        public string ConfigModelNumber { get { return String.Join("-", ModelNumber.Split('-').Take(2)); } }

        public VersionInfo FirmwareVersionInfo { get; protected set; }

        /// <summary>
        /// Relies on the declaration order of IVAState: any state ordered after Connecting counts
        /// as connected.
        /// </summary>
        public bool IsConnected { get { return m_state > IVAState.Connecting; } }

        public IVAInfo Info { get { return m_info; } }

        public RawADCValues RawAdcValues { get { return m_adcValues; } }

        public AbstractSweeper Sweeper { get { return m_sweeper; } }

        public AbstractTransmitter Transmitter { get { return m_transmitter; } }

        public AbstractReceiver Receiver { get { return m_receiver; } }
        
        public ReadOnlyDictionary<SynthType, AbstractSynth> Synth { get { return m_synths; } }        

        public IVAConfiguration Configuration
        {
            get { return m_configuration; }
            // Each alarm is reset, then given a range from its configured battery percentage up to
            // 100. For example, a warning level of 20 gives Range(20, 100). Assigning a new
            // configuration therefore rearms both alarms.
            set
            {
                m_configuration = value;
                m_batteryWarningAlarm.Reset();
                m_batteryWarningAlarm.Range = new Range(m_configuration.Battery.Warning_percent, 100);
                m_batteryShutdownAlarm.Reset();
                m_batteryShutdownAlarm.Range = new Range(m_configuration.Battery.Shutdown_percent, 100);
            }
        }

        /// <summary>
        /// Builds the path Configuration/Core/&lt;ConfigModelNumber&gt;-&lt;core version&gt;.xml
        /// using the platform separator. For example, model "X-Y" with core version 3 gives
        /// X-Y-3.xml, and X-Y-0.xml is used if that file is absent. The fallback itself is not
        /// checked before it is opened.
        /// </summary>
        public void LoadConfiguration(IResourceProvider provider)
        {
            var configModel = this.ConfigModelNumber;
            var coreConfigDir = "Configuration" + Path.DirectorySeparatorChar + "Core";
            var configPath = coreConfigDir + Path.DirectorySeparatorChar + configModel + "-" + this.ConfigurationVersions.Core + ".xml";

            // The simulator model has no files of its own and borrows the configuration of a fixed
            // hardware model, but it still falls back to its own "-0" name if that file is
            // missing.
            if ("iVA-SIM" == configModel)
            {
                configPath = coreConfigDir + Path.DirectorySeparatorChar + "iVA-0727A-" + this.ConfigurationVersions.Core + ".xml";
            }

            // if this config doesn't exist, use the base config
            if (!provider.FileExists(configPath))
            {
                configPath = coreConfigDir + Path.DirectorySeparatorChar + configModel + "-" + "0.xml";
            }

            using(System.IO.Stream configStream = provider.GetStream(configPath, FileMode.Open, FileAccess.Read))
            {
                // Assigning through the property rather than the field applies the new battery
                // thresholds to the alarms. Included files are resolved relative to the core
                // configuration directory, not relative to the including file.
                Configuration = IVAConfiguration.ReadXML(configStream, (includePath) =>
                {
                    // try the abstract core
                    using (var s = provider.GetStream(coreConfigDir + Path.DirectorySeparatorChar + includePath, FileMode.Open, FileAccess.Read))
                    using (var vr = System.Xml.XmlReader.Create(s))
                        return XDocument.Load(vr);                
                });
            }            
        }

        public Calibration Calibration { get { return m_calibration; } }

        public AbstractReflectometer Reflectometer { get { return m_reflectometer; } }

        public AbstractTransometer Transometer { get { return m_transometer; } }

        public Spectrometer Spectrometer { get { return m_spectrometer; } }

        public ConnectionType ConnType
        {
            get 
            {
                return m_connection.Type; 
            }
            set
            {
                // Selecting the type already in use returns early, so it neither disconnects nor
                // raises ConnectionTypeChanged.
                if (m_connection.Type == value)
                {
                    return;
                }

                // The whole switch runs under the options lock, so ConnectionTypeChanged handlers
                // run while the lock is held and another thread reading the options waits until
                // they return.
                lock (m_connectionOptions)
                {
                    ConnectionInfo connInfo;
                    if (!m_connectionOptions.TryGetValue(value, out connInfo))
                    {
                        throw new ConnectionException(String.Format("iVA {0} does not contain a {1} connection", Identifier, value));   
                    }

                    // The current link is closed before m_connection is replaced, so Disconnect
                    // still acts on the old connection.
                    Disconnect();

                    m_connection = connInfo;

                    // State is set to Disconnected regardless of what Disconnect left it as, so
                    // the new connection always starts from that state.
                    State = IVAState.Disconnected;

                    FireConnectionTypeChanged(value);
                }
            }
        }

        /// <summary>
        /// If the type has no registered option, the ConnType setter throws and Connect is never
        /// attempted.
        /// </summary>
        public virtual void Connect(ConnectionType type)
        {
            ConnType = type;
            Connect();
        }

        /// <summary>
        /// Must be assigned before Reset or ProtomanVersionInfo is used, since both dereference it
        /// directly.
        /// </summary>
        internal ProtoMan.Client Client { get; set; }


        public void Reset()
        {
            Client.IssueReset();
        }

        public VersionInfo ProtomanVersionInfo
        {
            get { return Client.VersionInfo; }
        }

        public List<ConnectionType> ConnectionOptions
        {
            get
            {
                lock (m_connectionOptions)
                {
                    // Returns a copy in ConnectionType order, so callers can iterate it while
                    // options change.
                    return new List<ConnectionType>(m_connectionOptions.Keys);
                }
            }
        }

        public ConnectionInfo GetConnectionInfo(ConnectionType connType)
        {
            lock (m_connectionOptions)
            {
                ConnectionInfo connInfo;
                // If the type is not registered, TryGetValue leaves connInfo at its default value,
                // and that is what is returned.
                m_connectionOptions.TryGetValue(connType, out connInfo);
                return connInfo;
            }
        }

        public DateTime? LastConnection
        {
            get
            {
                lock (m_connectionOptions)
                {
                    if (m_connectionOptions.Count > 0)
                    {
                        DateTime? latest = null;

                        foreach (ConnectionInfo connInfo in m_connectionOptions.Values)
                        {
                            DateTime? time = connInfo.LastConnection;
                            // Null timestamps never replace a known time, but any value replaces a
                            // null. For example, null, t1, t2 with t2 later than t1 yields t2; all
                            // nulls or no options yield null.
                            if (latest == null || (time != null && time.Value > latest.Value))
                            {
                                latest = time;
                            }
                        }

                        return latest;
                    }

                    return null;
                }
            }
        }

        public Alarm BatteryWarningAlarm
        {
            get { return m_batteryWarningAlarm; }
        }

        public Alarm BatteryShutdownAlarm
        {
            get { return m_batteryShutdownAlarm; }
        }

        protected void Log(string message, params object[] args)
        {
            // Tags each entry with the runtime type name, so output from a subclass reads
            // "[SubclassName] message". The arguments are passed on for the logger to format.
            m_logger.Log(String.Format("[{0}] {1}", GetType().Name, message), args);
        }

        protected virtual void UpdateAlarms()
        {
            // A reading of 0 or below is not passed to either alarm. The shutdown alarm is updated
            // before the warning alarm.
            if (m_info.BatteryPercentage > 0)
            {
                m_batteryShutdownAlarm.Update(m_info.BatteryPercentage);
                m_batteryWarningAlarm.Update(m_info.BatteryPercentage);
            }
        }

        protected virtual void FireConnected()
        {
            // The UTC timestamp is recorded immediately, before the queued Connected handlers run,
            // so LastConnection already reflects this connection when they do.
            m_connection.LastConnection = DateTime.UtcNow;

            Events.Add(() =>
            {
                EventHandler conn = Connected;
                if (conn != null)
                {
                    conn(this, EventArgs.Empty);
                }
            });
        }

        protected virtual void FireDisconnected(Exception e = null)
        {
            Events.Add(() =>
            {
                EventHandler<ExceptionEventArgs> err = Disconnected;
                if (err != null)
                {
                    err(this, new ExceptionEventArgs(e));
                }
            });
        }

        protected virtual void FireError(string error, Exception e = null)
        {
            Events.Add(() =>
            {
                EventHandler<ExceptionEventArgs> err = Error;
                if (err != null)
                {
                    err(this, new ExceptionEventArgs(new IVAException(error, e)));
                }
            });
        }

        /// <summary>
        /// Unlike the Fire methods that use Events, the connection-option raisers invoke handlers
        /// synchronously on the calling thread.
        /// </summary>
        protected virtual void FireConnectionOptionAdded(ConnectionType type)
        {
            ConnectionOptionChangedHandler handler = ConnectionOptionAdded;
            if (handler != null)
            {
                handler(this, type);
            }
        }

        protected virtual void FireConnectionOptionUpdated(ConnectionType type)
        {
            ConnectionOptionChangedHandler handler = ConnectionOptionUpdated;
            if (handler != null)
            {
                handler(this, type);
            }
        }

        protected virtual void FireConnectionOptionRemoved(ConnectionType type)
        {
            ConnectionOptionChangedHandler handler = ConnectionOptionRemoved;
            if (handler != null)
            {
                handler(this, type);
            }
        }

        protected virtual void FireConnectionTypeChanged(ConnectionType type)
        {
            ConnectionOptionChangedHandler handler = ConnectionTypeChanged;
            if (handler != null)
            {
                handler(this, type);
            }
        }

        protected void FireStatusUpdate(string description, int progress)
        {
            Events.Add(() =>
            {
                StatusUpdateHandler handler = StatusUpdate;
                if (handler != null)
                {
                    handler(this, description, progress);
                }
            });
        }

        protected void FirePollDataReceived()
        {
            // Info, Calibration and the alarms are read when the queued action runs, not when it
            // is added, so the action sees whatever m_info holds at that time.
            Events.Add(() =>
            {
                if (Calibration.ReferencePlane != null)
                {
                    // ControlBoardTemp_C.Value is read without a check, so it must hold a value
                    // whenever a reference plane exists.
                    Calibration.ReferencePlane.Validate(DateTime.UtcNow, Info.ControlBoardTemp_C.Value);
                }

                UpdateAlarms();

                EventHandler handler = PollDataReceived;
                if (handler != null)
                {
                    // Handlers receive null rather than EventArgs.Empty and should read the data
                    // from Info.
                    handler(this, null);
                }
            });
        }

        #region Properties

        /// <summary>
        /// Both properties read Configuration without a null check, so LoadConfiguration or an
        /// assignment to Configuration must happen first.
        /// </summary>
        public double MinimumStepSize_kHz
        {
            get { return Configuration.InputFrequencyStep_kHz; }
        }

        public double IntermediateFrequency_kHz
        {
            get { return Configuration.Rx.IntermediateFrequency_kHz; }
        }

        #endregion
    }
}
