namespace IVAApp {
    using System.Runtime.CompilerServices;
    using Mirotix.Platform;
    
    
    [Preserve(AllMembers=true)]
    public enum ChannelLayout {
        
        ONE,
        
        TWO_H,
        
        TWO_V,
        
        THREE_H,
        
        THREE_V,
        
        THREE_A,
        
        THREE_B,
        
        THREE_C,
        
        THREE_D,
        
        FOUR_Q,
        
        FOUR_H,
        
        FOUR_V,
    }
}
namespace IVAApp {
    using Mirotix.Platform;
    
    
    [Preserve(AllMembers=true)]
    public static class ChannelRange {
        
        public const double MIN_FREQ_kHz = 560000;
        
        public const double MAX_FREQ_kHz = 2750000;
        
        public const double SPECTRUM_MIN_FREQ_kHz = 560000;
        
        public const double SPECTRUM_MAX_FREQ_kHz = 2750000;
        
        public const double MIN_STEP_SIZE_kHz = 1;
        
        public const int MIN_NUM_POINTS = 1;
        
        public const int MAX_NUM_POINTS = 2151;
        
        public const double MIN_DTF_RANGE_m = 1;
        
        public const double MAX_DTF_RANGE_m = 1000;
        
        public const double DEFAULT_DTF_RANGE_m = 100;
        
        public const double MIN_VELOCITY_FACTOR = 0.01;
        
        public const double MAX_VELOCITY_FACTOR = 1;
        
        public const double DEFAULT_VELOCITY_FACTOR = 0.82;
        
        public const double MIN_CABLE_LOSS_dB_per_m = 0;
        
        public const double MAX_CABLE_LOSS_dB_per_m = 100;
        
        public const double DEFAULT_CABLE_LOSS_dB_per_m = 0;
        
        public const uint DECIMAL_PRECISION_DIGITS = 2;
        
        public const string DECIMAL_FORMAT_PADDED = "0.00";
        
        public const string DECIMAL_FORMAT_OPTIONAL = "0.##";
        
        public const string SPECTRUM_HIGH_POWER_LABEL = "-50 to +20";
        
        public const string SPECTRUM_LOW_POWER_LABEL = "-115 to -35";
    }
}
namespace IVAApp {
    
    
    public enum DeviceState {
        
        Disconnecting,
        
        Disconnected,
        
        Disappeared,
        
        Extant,
        
        Connecting,
        
        Connected,
    }
}
namespace IVAApp {
    
    
    public enum Feature {
        
        None,
        
        Basic = None,
        
        TraceMath,
        
        EditReportPlots,
        
        TransmissionMeasurement,
    }
}
namespace IVAApp {
    
    
    public interface IAudio {
        
        void Play(string fileName);
    }
}
namespace IVAApp {
    using System.Threading.Tasks;
    
    
    public interface ICamera {
        
        Task<string> TakePhoto();
        
        Task<string> ChoosePhoto();
    }
}
namespace IVAApp {
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    
    
    public interface IChannelParent : INotifyPropertyChanged {
        
        string Name {
            get;
            set;
        }
        
        Trigger Trigger {
            get;
            set;
        }
        
        bool IsContinuous {
            get;
        }
        
        bool Running {
            get;
        }
        
        AppStateModel AppState {
            get;
        }
        
        UserStateModel UserState {
            get;
        }
        
        ObservableCollection<string> Tags {
            get;
        }
        
        List<string> Groups {
            get;
        }
    }
}
namespace IVAApp {
    using System.Threading.Tasks;
    
    
    public interface IDispatcher {
        
        Task Invoke(System.Action action);
        
        Task<T> Invoke<T>(System.Func<T> func);
    }
}
namespace IVAApp {
    
    
    public interface IFileSender {
        
        void Send(string type, string fileName, string title);
    }
}
namespace IVAApp {
    
    
    public interface IFileViewer {
        
        void View(string type, string fileName);
    }
}
namespace IVAApp {
    using Mirotix.Platform;
    
    
    public interface ILocator {
        
        void StartListening(uint minTime_ms = 1000, double minDistance_m = 10);
        
        void StopListening();
        
        event System.EventHandler<EventArgs<Location>> LocationChanged;
        
        bool IsListening {
            get;
        }
    }
}
namespace IVAApp {
    
    
    public interface IMemoryManager {
        
        void FireLowMemory();
        
        event System.EventHandler LowMemory;
    }
}
namespace IVAApp {
    
    
    public interface IPermitter {
        
        bool RequestLocationPermission();
        
        bool RequestStoragePermission();
    }
}
namespace IVAApp {
    using System;
    using System.Threading.Tasks;
    
    
    public interface IPopupper {
        
        Task Alert(string title, string message, string cancel);
        
        Task<bool> Prompt(string title, string message, string accept, string cancel);
        
        Task<string> Action(string title, string cancel, string destruction, params string[] buttons);
        
        void ChooseFile(FileRequest request);
    }
}
namespace IVAApp {
    using System.Threading.Tasks;
    
    
    /// <summary>
    /// Interface allowing to handle scope changes on ViewModel.
    /// </summary>
    internal interface IScopedTagsViewModel {
        
        /// <summary>
        /// Updates channel or trace tags.
        /// </summary>
        void UpdateTags();
        
        /// <summary>
        /// Updates channel or trace tags based on scope.
        /// </summary>
        void UpdateScopes();
    }
}
namespace IVAApp {
    using GalaSoft.MvvmLight.Command;
    
    
    /// <summary>
    /// Interface, that allows to handle common operations with tags.
    /// </summary>
    internal interface ITagsViewModel {
        
        /// <summary>
        /// Create tag command, that will be linked to UI.
        /// </summary>
        RelayCommand CreateTagCommand {
            get;
        }
        
        /// <summary>
        /// Checks if tag scopes could be changed or not.
        /// </summary>
        bool IsScopable {
            get;
        }
        
        /// <summary>
        /// Gets a value indicating whether tags pane should be shown or not.
        /// </summary>
        bool IsTagsPaneShowing {
            get;
        }
    }
}
namespace IVAApp {
    
    
    public enum SettingsPanelType {
        
        About,
        
        General,
        
        Units,
        
        Reports,
    }
}
namespace IVAApp {
    
    
    public enum Subscription {
        
        None,
        
        Tier1,
        
        Tier2,
        
        Tier3,
        
        Tier4,
    }
}
namespace IVAApp {
    
    
    public enum TagScope {
        
        Global,
        
        Mode,
        
        Channel,
        
        Trace,
        
        Port1,
        
        Port2,
    }
}
namespace IVAApp {
    
    
    public enum TraceHoldFunction {
        
        Max,
        
        Min,
    }
}
namespace IVAApp {
    
    
    public enum TraceMathOperation {
        
        Nop,
        
        Subtract,
        
        Add,
    }
}
namespace IVAApp {
    
    
    public enum Trigger {
        
        AllSingle,
        
        AllContinuous,
        
        SelectedSingle,
        
        SelectedContinuous,
    }
}
namespace IVAApp {
    
    
    public enum UserMode {
        
        Basic,
        
        Advanced,
    }
}
namespace IVAApp {
    
    
    public enum XAxisType {
        
        Frequency,
        
        Distance,
        
        Time,
    }
}
namespace IVAApp.Notifications {
    
    
    public enum NotificationType {
        
        BatteryCritical,
        
        BatteryWarning,
        
        ConfigurationError,
        
        ConfigurationFeatureError,
        
        ConfigurationWarning,
        
        OSLCalibrationExpired,
        
        OSLCalibrationInvalidTime,
        
        OSLCalibrationInvalidTemp,
        
        CalibrationError,
        
        Error,
        
        Message,
        
        Alarm,
        
        Unspecified,
    }
}
namespace IVAApp.Validation {
    using System;
    using System.Collections.Generic;
    
    
    /// <summary>
    /// Interface allowing to retrieve and package validator informatione serially
    /// </summary>
    /// <remarks>
    /// The interface abstractions allow us to completely define a validator's behavior
    /// without actually invoking it.  Thus, validators can be declared, constructed,
    /// serialized, and deserialized independently to actual effecting validation itself.
    /// </remarks>
    public interface IValidator {
        
        /// <summary>
        /// Validation rule for this validator
        /// </summary>
        /// <remarks>
        /// Defines the validation rule in the form of a delegate that takes a callback of
        /// type System.Action(object) to notify the validation sytem of results.
        /// </remarks>
        Action<Action<object>> ValidationRule {
            get;
        }
        
        /// <summary>
        /// Dependent validators for this validator
        /// </summary>
        /// <remarks>
        /// Defines the dependent validators for this validator, such as validators on specific
        /// databinding instances which may effect the validation context.
        /// </remarks>
        ICollection<IValidator> DependentValidators {
            get;
        }
        
        /// <summary>
        /// Error associated with this validator
        /// </summary>
        /// <remarks>
        /// Defines an abstraction to access and set a collection of errors associated with this validator.
        /// </remarks>
        IEnumerable<object> Errors {
            get;
            set;
        }
        
        /// <summary>
        /// Error associated with this validator
        /// </summary>
        /// <remarks>
        /// Defines an abstraction to access and set a collection of errors associated with this validator.
        /// </remarks>
        IEnumerable<string> ErrorMessages {
            get;
        }
        
        /// <summary>
        /// If the validator is in a valid state
        /// </summary>
        /// <remarks>
        /// Indicates if the validator is in a valid state based on its validation rule and dependent validators.
        /// The validator state may indicate invalid even if there are no error messages.  The state may be derived
        /// from a dependent validator or externally defined code.
        /// </remarks>
        bool IsValid {
            get;
        }
        
        /// <summary>
        /// Event fired, and value updated, when the validation context changes.
        /// </summary>
        event EventHandler Validated;
        
        /// <summary>
        /// Validate the validator
        /// </summary>
        /// <remarks>
        /// Will invoke the validation rule with a callback and update value the of IsValid and Errors respectively.
        /// NOTE: The Errors result may be empty with IsValid returning false.  The result is then governed by
        /// the state of the DependentValidators and/or external criteria.
        /// </remarks>
        IEnumerable<object> Validate();
    }
}
namespace Gardezo.IVACommon {
    using System.ComponentModel;
    
    
    public enum CalStatus {
        
        NotCalibrated,
        
        Calibrated,
        
        TempInvalid,
        
        TimeInvalid,
        
        Expired,
    }
}
namespace Gardezo.IVACommon {
    using System.ComponentModel;
    
    
    public enum IVAState {
        
        Disconnecting,
        
        Disconnected,
        
        Connecting,
        
        Connected,
        
        VersionMismatch,
        
        UploadingFirmware,
        
        Rediscovering,
        
        DownloadingCalibration,
        
        NotConfigured,
    }
}
namespace Gardezo.IVACommon {
    
    
    public enum InstrumentState {
        
        Idle,
        
        ReturnLoss,
        
        ReceiveHigh,
        
        ReceiveLow,
        
        Transmit,
        
        ReturnLossCal,
        
        OverPowerCal,
        
        IFFilterAlignment,
        
        Load,
        
        FactoryCalPort,
        
        Spectrometer = ReceiveHigh,
        
        SpectrometerPreamp = ReceiveLow,
        
        Receive = IFFilterAlignment,
        
        MultistaticReceive = ReceiveHigh,
    }
}
namespace Gardezo.IVACommon {
    
    
    public enum LOInjectionSide {
        
        Low,
        
        High,
        
        Alternating,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum ADCChannel : byte {
        
        RLPort3,
        
        RLPort4,
        
        RLPort5,
        
        RLPort6,
        
        AttenPort,
        
        OverPower,
        
        BatteryVoltage,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum ADCMode : byte {
        
        AllPorts = 0,
        
        AttnPort = 5,
        
        Port3 = 1,
        
        Port4 = 2,
        
        Port5 = 3,
        
        Port6 = 4,
    }
}
namespace Gardezo.IVACore {
    using System;
    
    
    public enum AlarmFlags : byte {
        
        ChargeFault = 1,
        
        ShutDownButtonPress = 2,
        
        ShutDownLowBattery = 4,
        
        ShutDownNoInteraction = 8,
        
        OverTemperature = 16,
        
        OverRange = 32,
        
        Attenuator = 64,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum ChargingMode : byte {
        
        Low,
        
        Standard,
        
        High,
        
        Unknown,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum CommunicationMode {
        
        Standard,
        
        Passthrough,
        
        iWRAPUpdate,
        
        iWRAPEcho,
    }
}
namespace Gardezo.IVACore {
    
    
    public struct ConfigurationVersions {
        
        public string Core;
        
        public string State;
        
        public string Calibration;
    }
}
namespace Gardezo.IVACore {
    
    
    public interface ICalibrationData {
        
        bool IsValid {
            get;
        }
    }
}
namespace Gardezo.IVACore {
    
    
    public enum MeasurementMode {
        
        Idle,
        
        FrequencySweep,
        
        TimeSweep,
        
        Transometer,
        
        Stimulus,
        
        Calibration,
        
        Sync,
        
        Load,
    }
}
namespace Gardezo.IVACore {
    using System;
    
    
    public enum ResetFlags : byte {
        
        BrownOutReset = 1,
        
        WDTTimedOut = 2,
        
        SWReset = 4,
        
        ExternalReset = 8,
        
        IllegalOpReset = 16,
        
        TrapReset = 32,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum SyncRole {
        
        Transmitter,
        
        Receiver,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum SynthAlgorithm : byte {
        
        Standard,
        
        MaxPhase,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum SynthMode : byte {
        
        Off,
        
        RfDisabled,
        
        RfEnabled,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum SynthOperation : byte {
        
        Off,
        
        Sweep,
        
        Fixed,
        
        DoNothing = Off,
        
        Pulsed = Off,
        
        SetupAndTrigger = Sweep,
        
        Step = Sweep,
        
        Toggle = Sweep,
        
        CW = Sweep,
        
        Frequency = Fixed,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum SynthPower : byte {
        
        Neg4,
        
        Neg1,
        
        Pos2,
        
        Pos5,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum SynthType : byte {
        
        Stimulus,
        
        LocalOsc,
        
        TX = Stimulus,
        
        RX = LocalOsc,
        
        Transometer = Stimulus,
        
        Reflectometer = LocalOsc,
        
        Mixer = Stimulus,
        
        Receiver = LocalOsc,
        
        AV = Stimulus,
        
        AP = LocalOsc,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum TransometerCalState {
        
        Stopped,
        
        Syncing,
        
        VerifyingSync,
        
        Calibrating,
        
        IDLE = Stopped,
    }
}
namespace Gardezo.IVACore {
    
    
    public enum TransometerSyncState {
        
        Idle,
        
        Synced = 2,
        
        Syncing = 1,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum ADC_Channel : byte {
        
        RLPort3,
        
        RLPort4,
        
        RLPort5,
        
        RLPort6,
        
        AttenPort,
        
        OverPower,
        
        BatteryVoltage,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum ADC_Mode : byte {
        
        AllPorts,
        
        Port3,
        
        Port4,
        
        Port5,
        
        Port6,
        
        AttnPort,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum AlarmFlags : byte {
        
        ChargeFault = 1,
        
        ShutDownButtonPress = 2,
        
        ShutDownLowBattery = 4,
        
        ShutDownNoInteraction = 8,
        
        OverTemperature = 16,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum ChargingMode : byte {
        
        Low,
        
        Standard,
        
        High,
        
        Unknown,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum CommunicationMode : byte {
        
        Standard,
        
        Passthrough,
        
        iWRAPUpdate,
        
        iWRAPEcho,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum InstrumentState : byte {
        
        Idle,
        
        ReturnLoss,
        
        ReceiveHigh,
        
        ReceiveLow,
        
        Transmit,
        
        ReturnLossCal,
        
        OverPowerCal,
        
        IFFilterAlignment,
        
        Load,
        
        FactoryCalPort,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum LOInjectionSide : byte {
        
        Low,
        
        High,
        
        Alternating,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum MeasurementMode : byte {
        
        Idle,
        
        FrequencySweep,
        
        TimeSweep,
        
        Transometer,
        
        Stimulus,
        
        Calibration,
        
        Sync,
        
        Load,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum MemorySection : byte {
        
        IVTJump,
        
        Main,
        
        Calibration,
        
        BootData,
        
        Bootloader,
        
        Config,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum PowerMode : byte {
        
        Normal,
        
        Manual,
        
        Sleep,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    using System;
    
    
    public enum ResetFlags : byte {
        
        BrownOutReset = 1,
        
        WDTTimedOut = 2,
        
        SWReset = 4,
        
        ExternalReset = 8,
        
        IllegalOpReset = 16,
        
        TrapReset = 32,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum StimSynthBand : byte {
        
        Band1,
        
        Band2,
        
        Band3,
        
        Band4,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum SweepError : byte {
        
        None,
        
        TransometerQueueFull,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum SweepState : byte {
        
        Idle,
        
        Sweeping,
        
        DataReady,
        
        Error,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum SyncRole : byte {
        
        Transmitter,
        
        Receiver,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum Synth : byte {
        
        Stimulus,
        
        LocalOsc,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum SynthAlgorithm : byte {
        
        Standard,
        
        MaxPhase,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum SynthMode : byte {
        
        Off,
        
        RfDisabled,
        
        RfEnabled,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum SynthOperation : byte {
        
        Off,
        
        Sweep,
        
        Fixed,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum SynthPower : byte {
        
        Neg4,
        
        Neg1,
        
        Pos2,
        
        Pos5,
    }
}
namespace Gardezo.IVACore.ProtoMan {
    
    
    public enum TransometerSyncState : byte {
        
        Idle,
        
        Syncing,
        
        Synced,
    }
}
namespace Gardezo.Maths.SpectralAnalysis {
    using System;
    
    
    /// <summary>
    /// Data type used to select which type of direct transfrom performed.
    /// </summary>
    public enum DataType {
        
        /// <summary>
        /// Inter-Modulation Data Type.
        /// </summary>
        PIM,
        
        /// <summary>
        /// Return Loss Data Type.
        /// </summary>
        RETURN_LOSS,
        
        PIM_VSWR,
    }
    
    
    /// <summary>
    /// Window function to use in the direct transform
    /// </summary>
    public enum WindowFunction {
        
        /// <summary>
        /// Use None.
        /// </summary>
        NONE,
        
        /// <summary>
        /// Use Rectangular.
        /// </summary>
        RECTANGULAR,
        
        /// <summary>
        /// Use Blackman Window.
        /// </summary>
        BLACKMAN,
        
        /// <summary>
        /// Use Hammings Window.
        /// </summary>
        HAMMING,
        
        /// <summary>
        /// Use Hanning Window.
        /// </summary>
        HANN,
        
        /// <summary>
        /// Use Chebichev window.
        /// </summary>
        CHEBYSHEV,
    }
}
namespace Microsoft.Shell {
    using System.Collections.Generic;
    
    
    public interface ISingleInstanceApp {
        
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
namespace Org.BouncyCastle.Asn1 {
    using System;
    using System.IO;
    
    
    public interface Asn1OctetStringParser : IAsn1Convertible {
        
        Stream GetOctetStream();
    }
    
    public interface Asn1SequenceParser : IAsn1Convertible {
        
        IAsn1Convertible ReadObject();
    }
    
    public interface Asn1SetParser : IAsn1Convertible {
        
        IAsn1Convertible ReadObject();
    }
    
    public interface Asn1TaggedObjectParser : IAsn1Convertible {
        
        int TagNo {
            get;
        }
        
        IAsn1Convertible GetObjectParser(int tag, bool isExplicit);
    }
    
    public interface IAsn1ApplicationSpecificParser : IAsn1Convertible {
        
        IAsn1Convertible ReadObject();
    }
    
    public interface IAsn1Convertible {
        
        Asn1Object ToAsn1Object();
    }
    
    public interface IAsn1String {
        
        string GetString();
    }
}
namespace Org.BouncyCastle.Asn1.Cmp {
    
    
    public enum PkiStatus {
        
        Granted,
        
        GrantedWithMods,
        
        Rejection,
        
        Waiting,
        
        RevocationWarning,
        
        RevocationNotification,
    }
}
namespace Org.BouncyCastle.Bcpg {
    using System;
    
    
    public enum CompressionAlgorithmTag {
        
        Uncompressed,
        
        Zip,
        
        ZLib,
        
        BZip2,
    }
}
namespace Org.BouncyCastle.Bcpg {
    
    
    public interface IBcpgKey {
        
        string Format {
            get;
        }
    }
}
