namespace IVAApp
{
    using System;
    using Gardezo.IVACore;

    /// <summary>
    /// Resources common to the whole app.
    /// </summary>
    public static class AppResources
    {
        /// <summary>
        /// The state file extension.
        /// </summary>
        public const string StateFileExtension = ".ivs";

        /// <summary>
        /// The report file extension.
        /// </summary>
        public const string ReportFileExtension = ".zip";

        /// <summary>
        /// The old report file extension.
        /// </summary>
        public const string OldReportFileExtension = ".rpt";

        /// <summary>
        /// The trace file extension.
        /// </summary>
        public const string TraceFileExtension = ".csv";

        /// <summary>
        /// The color to use for drawing traces.
        /// </summary>
        public static string[] TraceColors = new[] 
        { 
            "#6CB042",
            "#E5BF00",
            "#008DF2", 
            "#CC0000"
        };

        /// <summary>
        /// The color to use for drawing axis.
        /// </summary>
        public static string[] AxisColors = new[] 
        { 
            "#6CB042", 
            "#E5BF00", 
            "#008DF2",
            "#CC0000"
        };

        /// <summary>
        /// Initializes the <see cref="AppResources"/> class.
        /// </summary>
        static AppResources()
        {
            // App data settings.
            IVAResources.DATA_PATH = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Gardezo",
                "iVA");
            // Only the calibration folder is created here. The States, Reports and Saved Traces
            // folders are only given paths, and Temp is created in ClearExternalTmp.
            IVAResources.CALIBRATION_PATH = System.IO.Path.Combine(
                IVAResources.DATA_PATH,
                "Calibrations");

            // Create AppData Calibration folder if it doesn't exist
            System.IO.Directory.CreateDirectory(IVAResources.CALIBRATION_PATH);

            // All persistent data folders below sit under this one root in the roaming application
            // data.
            ExternalStorageDirectory = IVAResources.DATA_PATH;

            // State directory is where iVA states are saved/loaded. This files contain
            // the calibration as well as some other settings in addition to user defined settings.
            StatesDirectory = System.IO.Path.Combine(ExternalStorageDirectory, "States");

            // Reports directory is where reports are saved/loaded. This files contain
            // the configuration, data and pdf for a measurement.
            ReportsDirectory = System.IO.Path.Combine(ExternalStorageDirectory, "Reports");

            // Directory for saved traces.
            SavedTraceDirectory = System.IO.Path.Combine(ExternalStorageDirectory, "Saved Traces");

            // Temp directory for storing screenshots and other stuff.
            ExternalTmpDirectory = System.IO.Path.Combine(ExternalStorageDirectory, "Temp");
            // Set last, so the core library can read the app's embedded resources as soon as this
            // type is first touched.
            EmbeddedResourceProvider = new Mirotix.Platform.Resources.EmbeddedResourceProvider(typeof(AppResources).Assembly, "IVAApp");
            IVAResources.APP_RESOURCE_PROVIDER = EmbeddedResourceProvider;
        }

        /// <summary>
        /// Gets the client ID.
        /// </summary>
        /// <value>
        /// The client ID.
        /// </value>
        public static System.Guid ClientID { get; private set; }

        /// <summary>
        /// Initializes the specified main thread dispatcher for syncrhonizing events from other threads and notifying the UI.
        /// </summary>
        /// <param name="mainThreadDispatcher">The main thread dispatcher.</param>
        /// <param name="locator">Support for locating the server externally.</param>
        /// <param name="camera">The camera utility for the app.</param>
        /// <param name="popupper">The popupper to use for app-level popups.</param>
        /// <param name="fileSender">The file sender.</param>
        /// <param name="fileViewer">The file viewer.</param>
        /// <param name="memoryManager">The memory manager.</param>
        /// <param name="permitter">The permitter.</param>
        /// <param name="audio">The audio player.</param>
        /// <param name="version">The version of the software.</param>
        /// <param name="deviceId">The device ID.</param>
        /// <param name="dockingAvailable">Indicates whether nav panel docking behaviour is available</param>
        public static void Init(
            IDispatcher mainThreadDispatcher,
            ILocator locator,
            ICamera camera,
            IPopupper popupper,
            IFileSender fileSender,
            IFileViewer fileViewer,
            IMemoryManager memoryManager,
            IPermitter permitter,
            IAudio audio,
            string version,
            string deviceId,
            bool dockingAvailable = true)
        {
            // The services must be assigned before anything below uses them. In particular,
            // ClearExternalTmp calls Permitter.
            MainThreadDispatcher = mainThreadDispatcher;
            Locator = locator;
            Camera = camera;
            Popupper = popupper;
            FileSender = fileSender;
            FileViewer = fileViewer;
            MemoryManager = memoryManager;
            Permitter = permitter;
            Audio = audio;

            Version = version;

            // Fall back to en-US when the current culture is not supported.
            if (!Strings.Manager.IsSupportedCulture(System.Threading.Thread.CurrentThread.CurrentCulture))
            {
                // Only the string culture changes. The thread culture, and with it number and date
                // formatting, stays as it was.
                Strings.Culture = new System.Globalization.CultureInfo("en-US");
            }

            // Runs after Permitter is set, because it asks for storage permission first.
            ClearExternalTmp();

            // Cannot use property initialisers as all classes need this reference for construction.
            NotificationManager = new IVAApp.Notifications.NotificationManager();
            // Order matters: each manager takes the ones built before it as constructor arguments.
            // ConfigurationManager needs the notification, device and feature managers, and
            // several view models need it in turn.
            DeviceManager = new DeviceManager(NotificationManager);
            FeatureManager = new FeatureManager();
            ConfigurationManager = new ConfigurationManager(NotificationManager, DeviceManager, FeatureManager);
            CalibrationViewModel = new CalibrationViewModel(ConfigurationManager);
            ReportModel = new ReportModel();
            NavigationViewModel = new NavigationViewModel(NotificationManager, ConfigurationManager);
            SettingsViewModel = new SettingsViewModel();
            DevicesViewModel = new DevicesViewModel(DeviceManager);
            LimitsViewModel = new LimitsViewModel();
            NotificationsViewModel = new NotificationsViewModel(NotificationManager);
            ReportViewModel = new ReportViewModel(ReportModel);
            // FileReceiver is created here, so MainWindow's constructor must run after Init or its
            // handler assignments will fail.
            FileReceiver = new FileReceiver();
            StimulusViewModel = new StimulusViewModel(ConfigurationManager);

            NavBehaviourAvailable = dockingAvailable;
            // Set last, so a true value means every property above is assigned.
            IsInitialised = true;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="AppResources"/> is initialised.
        /// </summary>
        /// <value>
        ///   <c>true</c> if initialised; otherwise, <c>false</c>.
        /// </value>
        public static bool IsInitialised { get; private set; }

        /// <summary>
        /// Gets the navigation view model.
        /// </summary>
        /// <value>
        /// The navigation view model.
        /// </value>
        public static NavigationViewModel NavigationViewModel { get; private set; }

        /// <summary>
        /// Gets the settings view model.
        /// </summary>
        /// <value>
        /// The settings view model.
        /// </value>
        public static SettingsViewModel SettingsViewModel { get; private set; }

        /// <summary>
        /// Gets the devices view model.
        /// </summary>
        /// <value>
        /// The devices view model.
        /// </value>
        public static DevicesViewModel DevicesViewModel { get; private set; }

        /// <summary>
        /// Gets the limits view model.
        /// </summary>
        /// <value>
        /// The limits view model.
        /// </value>
        public static LimitsViewModel LimitsViewModel { get; private set; }

        /// <summary>
        /// Gets the device manager.
        /// </summary>
        /// <value>
        /// The device manager.
        /// </value>
        public static DeviceManager DeviceManager { get; private set; }

        /// <summary>
        /// Gets the notification manager.
        /// </summary>
        /// <value>
        /// The notification manager.
        /// </value>
        public static Notifications.NotificationManager NotificationManager { get; private set; }

        /// <summary>
        /// Gets the notifications view model.
        /// </summary>
        /// <value>
        /// The notifications view model.
        /// </value>
        public static NotificationsViewModel NotificationsViewModel { get; private set; }

        /// <summary>
        /// Gets the configuration manager.
        /// </summary>
        /// <value>
        /// The configuration manager.
        /// </value>
        public static ConfigurationManager ConfigurationManager { get; private set; }

        /// <summary>
        /// Gets the feature manager.
        /// </summary>
        /// <value>
        /// The feature manager.
        /// </value>
        public static FeatureManager FeatureManager { get; private set; }

        /// <summary>
        /// Gets the report view model.
        /// </summary>
        /// <value>
        /// The report view model.
        /// </value>
        public static ReportViewModel ReportViewModel { get; private set; }

        /// <summary>
        /// Gets the file receiver.
        /// </summary>
        /// <value>
        /// The file receiver.
        /// </value>
        public static FileReceiver FileReceiver { get; private set; }

        /// <summary>
        /// Gets the report model.
        /// </summary>
        /// <value>
        /// The report model.
        /// </value>
        public static ReportModel ReportModel { get; private set; }

        /// <summary>
        /// Gets the stimulus view model.
        /// </summary>
        /// <value>
        /// The stimulus view model.
        /// </value>
        public static StimulusViewModel StimulusViewModel { get; private set; }
        
        /// <summary>
        /// Gets the calibration model.
        /// </summary>
        /// <value>
        /// The calibration model.
        /// </value>
        public static CalibrationViewModel CalibrationViewModel { get; private set; }

        /// <summary>
        /// Gets the main thread dispatcher.
        /// </summary>
        /// <value>
        /// The main thread dispatcher.
        /// </value>
        public static IDispatcher MainThreadDispatcher { get; private set; }

        /// <summary>
        /// Gets the embedded resource provider.
        /// </summary>
        /// <value>
        /// The embedded resource provider.
        /// </value>
        public static Mirotix.Platform.Resources.EmbeddedResourceProvider EmbeddedResourceProvider { get; private set; }

        /// <summary>
        /// Gets the version of the software running on the platform (client or server).
        /// </summary>
        /// <value>
        /// The version of the software running on the platform (client or server).
        /// </value>
        public static string Version { get; private set; }

        /// <summary>
        /// Gets the locator.
        /// </summary>
        /// <value>
        /// The locator.
        /// </value>
        public static ILocator Locator { get; private set; }
        
        /// <summary>
        /// Gets the camera utility.
        /// </summary>
        /// <value>
        /// The camera utility.
        /// </value>
        public static ICamera Camera { get; private set; }

        /// <summary>
        /// Gets the popupper.
        /// </summary>
        /// <value>
        /// The popupper.
        /// </value>
        public static IPopupper Popupper { get; private set; }

        /// <summary>
        /// Gets the file sender - supports sharing screenshots etc. via email cloud services etc.
        /// </summary>
        public static IFileSender FileSender { get; private set; }

        /// <summary>
        /// Gets or sets the file viewer - supports opening screenshots etc. via the  appropriate app.
        /// </summary>
        public static IFileViewer FileViewer { get; set; }

        /// <summary>
        /// Gets the memory manager - supports periods of high memory usage e.g. for creating PDFs.
        /// </summary>
        public static IMemoryManager MemoryManager { get; private set; }

        /// <summary>
        /// Gets the permission supporter.
        /// </summary>
        /// <value>
        /// The permission supporter.
        /// </value>
        public static IPermitter Permitter { get; private set; }

        /// <summary>
        /// Gets the audio player.
        /// </summary>
        /// <value>
        /// The audio player.
        /// </value>
        public static IAudio Audio { get; private set; }

        /// <summary>
        /// Gets a value indicating whether docking behavior is available for the nav panel.
        /// </summary>
        /// <value>
        /// The nav behavior.
        /// </value>
        public static bool NavBehaviourAvailable { get; private set; }

        #region External Storage (Persistent data)

        /// <summary>
        /// The path to the external storage area used for the application.
        /// </summary>
        public static string ExternalStorageDirectory { get; private set; }

        /// <summary>
        /// Gets the states directory.
        /// </summary>
        public static string StatesDirectory { get; private set; }

        /// <summary>
        /// Gets the reports directory.
        /// </summary>
        public static string ReportsDirectory { get; private set; }

        /// <summary>
        /// Gets the external temporary directory.
        /// </summary>
        /// <value>
        /// The external temporary directory.
        /// </value>
        public static string ExternalTmpDirectory { get; private set; }

        /// <summary>
        /// Gets the saved traces directory.
        /// </summary>
        /// <value>
        /// The saved traces directory.
        /// </value>
        public static string SavedTraceDirectory { get; private set; }

        #endregion

        /// <summary>
        /// Clears the external temporary directory used for temporary chart images etc.
        /// </summary>
        private static void ClearExternalTmp()
        {
            // clean external storage
            if (!Permitter.RequestStoragePermission())
            {
                // Without storage permission the temp folder is neither cleared nor created.
                return;
            }

            if (System.IO.Directory.Exists(ExternalTmpDirectory))
            {
                // Only top-level files are deleted. Subfolders and their contents stay.
                foreach (string file in System.IO.Directory.EnumerateFiles(ExternalTmpDirectory))
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch (System.IO.IOException e)
                    {
                        // A file that cannot be deleted with an IOException is logged and skipped.
                        // Other exceptions still propagate out of Init.
                        Console.WriteLine(e);
                    }
                }
            }

            // Recreates the folder if it was missing. It does nothing if the folder already
            // exists.
            System.IO.Directory.CreateDirectory(ExternalTmpDirectory);
        }
    }
}
