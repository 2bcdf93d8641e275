namespace IVAApp
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using Gardezo.Communication;
    using Gardezo.IVACore;
    using IVAApp.WPF;
    using IVAApp.WPF.Services;
    using Microsoft.Shell;
    using Mirotix.Platform.ProtoMan;
    using Mirotix.Platform.Resources;

    /// <summary>
    /// The application: one instance per user; a later start hands its files to the running one.
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Identifies the application's single instance.
        /// </summary>
        private const string UniqueName = "Gardezo.iVA";

        /// <summary>
        /// How often the USB stream factory looks for plugged and unplugged instruments.
        /// </summary>
        private const int UsbScanningPeriod_ms = 1000;

        /// <summary>
        /// The command-line files not yet handed to the file receiver.
        /// </summary>
        private readonly List<string> m_options = new List<string>();

        /// <summary>
        /// Gets the current application.
        /// </summary>
        public static new App Current
        {
            get { return (App)Application.Current; }
        }

        /// <summary>
        /// Called when the main window's handle exists: from then on the first instance takes the
        /// command lines of later ones, as it now has a window to bring forward.
        /// </summary>
        /// <param name="sender">The main window.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        public static void OnMainWindowSourceInitialized(object sender, EventArgs e)
        {
            SingleInstance<App>.StartListening();
        }

        /// <summary>
        /// Hands the command-line files received so far to the file receiver, each once.
        /// </summary>
        public void HandleOptions()
        {
            List<string> options = this.m_options.ToList();
            this.m_options.Clear();

            foreach (string option in options)
            {
                if (File.Exists(option))
                {
                    AppResources.FileReceiver.Receive(option);
                }
            }
        }

        /// <summary>
        /// Takes the command line of a later instance: its files are handled here.
        /// </summary>
        /// <param name="args">The command line, the program first.</param>
        /// <returns>True, as the command line was taken.</returns>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            this.m_options.AddRange(args.Skip(1));

            if (this.MainWindow != null)
            {
                if (this.MainWindow.WindowState == WindowState.Minimized)
                {
                    this.MainWindow.WindowState = WindowState.Normal;
                }

                this.MainWindow.Activate();
                this.HandleOptions();
            }

            return true;
        }

        /// <summary>
        /// Starts the first instance: the app's services, the stream factories and the main window.
        /// A later instance passes its command line on and ends.
        /// </summary>
        /// <param name="e">The <see cref="StartupEventArgs"/> instance containing the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (!SingleInstance<App>.InitializeAsFirstInstance(UniqueName))
            {
                this.Shutdown();
                return;
            }

            this.m_options.AddRange(e.Args);

            // DeviceManager starts discovery on these names while AppResources.Init runs, so they
            // are registered first. The simulated instruments are the embedded recordings and
            // those under the app data folder.
            IVAManager.AddStreamFactory(new SimulatedIVA.StreamFactory(
                AppResources.EmbeddedResourceProvider, "Simulation", DeviceManager.EMBEDDED_SIMULATION_STREAM_NAME));
            IVAManager.AddStreamFactory(new SimulatedIVA.StreamFactory(
                new FileResourceProvider(IVAResources.DATA_PATH), "Simulation", DeviceManager.FILE_SIMULATION_STREAM_NAME));
            IVAManager.AddStreamFactory(new FTUSBStreamFactory(
                IVAManager.GARDEZO_IVA_VENDOR_DEV_ID, ConnectionType.USB.ToString(), IVAManager.GARDEZO_IVA_USB_BAUD_RATE, UsbScanningPeriod_ms));
            IVAManager.AddStreamFactory(new BluetoothStreamFactory(
                IVAManager.GARDEZO_IVA_SERVICE, ConnectionType.Bluetooth.ToString(), IVAManager.GARDEZO_IVA_DEVICE_NAME_REGEX));

            AppResources.Init(
                new MainThreadDispatcher(this.Dispatcher),
                new Locator(),
                new Camera(),
                new Popupper(),
                new FileSender(),
                new FileViewer(),
                new MemoryManager(),
                new Permitter(),
                new Audio(),
                Mirotix.Platform.SoftwareInfo.Version,
                Environment.MachineName);

            this.ApplyTheme();
            PropertyChangedEventManager.AddHandler(AppResources.ConfigurationManager.AppState, this.OnIsLightThemeChanged, "IsLightTheme");

            this.MainWindow = new MainWindow();
            this.MainWindow.Show();
        }

        /// <summary>
        /// Lets the next start be the first instance again.
        /// </summary>
        /// <param name="e">The <see cref="ExitEventArgs"/> instance containing the event data.</param>
        protected override void OnExit(ExitEventArgs e)
        {
            SingleInstance<App>.Cleanup();
            base.OnExit(e);
        }

        private void OnIsLightThemeChanged(object sender, PropertyChangedEventArgs e)
        {
            this.ApplyTheme();
        }

        /// <summary>
        /// Puts the theme the settings choose in place of the one in the application resources.
        /// </summary>
        private void ApplyTheme()
        {
            string theme = AppResources.ConfigurationManager.AppState.IsLightTheme ? "/Themes/Light.xaml" : "/Themes/Dark.xaml";
            this.Resources.MergedDictionaries[0] = new ResourceDictionary() { Source = new Uri(theme, UriKind.Relative) };
        }
    }
}
