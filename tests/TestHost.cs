using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.IVACore;
using Mirotix.Platform;
using Mirotix.Platform.Resources;

// AppResources.Init, IVAManager and the stream factories are process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IVAApp.Tests
{
    /// <summary>
    /// The program's start as the tests use it, once per process: a temporary home, the simulated
    /// stream factories under the names DeviceManager discovers, then AppResources.Init with the host's services.
    /// </summary>
    public static class TestHost
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "iva-app-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly TestPopupper Popupper = new TestPopupper();
        public static readonly TestAudio Audio = new TestAudio();
        private static readonly Lazy<bool> s_started = new Lazy<bool>(Init, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>The app's embedded resources (recordings, firmware, strings), as the simulated instruments read them.</summary>
        public static EmbeddedResourceProvider Provider => AppResources.EmbeddedResourceProvider;

        /// <summary>AppResources reads the data folder once, when first touched: the home is set as the assembly loads.</summary>
        [ModuleInitializer]
        internal static void UseTempHome()
        {
            // GetFolderPath(ApplicationData) gives "" unless the folder exists.
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        /// <summary>Starts the app once; later calls return at once.</summary>
        public static void Start() => _ = s_started.Value;

        /// <summary>Polls until the condition holds or the timeout passes.</summary>
        public static bool WaitFor(Func<bool> condition, int timeout_ms = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeout_ms);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            return condition();
        }

        private static bool Init()
        {
            UseTempHome();
            // Registered before Init, whose DeviceManager starts discovery on these names.
            AddFactory(new SimulatedIVA.StreamFactory(Provider, "Simulation", DeviceManager.EMBEDDED_SIMULATION_STREAM_NAME));
            AddFactory(new SimulatedIVA.StreamFactory(new FileResourceProvider(IVAResources.DATA_PATH), "Simulation", DeviceManager.FILE_SIMULATION_STREAM_NAME));
            AppResources.Init(new TestDispatcher(), new TestLocator(), new TestCamera(), Popupper, new TestFileSender(), new TestFileViewer(),
                new TestMemoryManager(), new TestPermitter(), Audio, "1.0.0", "test-host");
            return true;
        }

        private static void AddFactory(SimulatedIVA.StreamFactory factory)
        {
            if (IVAManager.GetStreamFactory(factory.Name) == null)
                IVAManager.AddStreamFactory(factory);
        }
    }

    public class TestDispatcher : IDispatcher
    {
        public Task Invoke(Action action) { action(); return Task.CompletedTask; }
        public Task<T> Invoke<T>(Func<T> func) => Task.FromResult(func());
    }

    public class TestLocator : ILocator
    {
        public void StartListening(uint minTime_ms = 1000, double minDistance_m = 10) => IsListening = true;
        public void StopListening() => IsListening = false;
        public event EventHandler<EventArgs<Location>> LocationChanged { add { } remove { } }
        public bool IsListening { get; private set; }
    }

    public class TestCamera : ICamera
    {
        public Task<string> TakePhoto() => Task.FromResult<string>(null);
        public Task<string> ChoosePhoto() => Task.FromResult<string>(null);
    }

    /// <summary>Records alerts as "title: message"; prompts answer PromptAnswer.</summary>
    public class TestPopupper : IPopupper
    {
        private readonly List<string> m_alerts = new List<string>();
        public bool PromptAnswer { get; set; } = true;
        public string[] Alerts { get { lock (m_alerts) return m_alerts.ToArray(); } }
        public Task Alert(string title, string message, string cancel) { lock (m_alerts) m_alerts.Add(title + ": " + message); return Task.CompletedTask; }
        public Task<bool> Prompt(string title, string message, string accept, string cancel) => Task.FromResult(PromptAnswer);
        public Task<string> Action(string title, string cancel, string destruction, params string[] buttons) => Task.FromResult(cancel);
        /// <summary>The file a file chooser answers with; null leaves the request unanswered.</summary>
        public string ChooseFileAnswer { get; set; }
        public void ChooseFile(FileRequest request) { if (ChooseFileAnswer != null) request.Execute(new FileResponse { FileName = ChooseFileAnswer }); }
    }

    /// <summary>Records the files it was asked to send.</summary>
    public class TestFileSender : IFileSender
    {
        private readonly List<string> m_sent = new List<string>();
        public string[] Sent { get { lock (m_sent) return m_sent.ToArray(); } }
        public void Send(string type, string fileName, string title) { lock (m_sent) m_sent.Add(fileName); }
    }
    public class TestFileViewer : IFileViewer { public void View(string type, string fileName) { } }
    public class TestPermitter : IPermitter { public bool RequestLocationPermission() => true; public bool RequestStoragePermission() => true; }

    public class TestMemoryManager : IMemoryManager
    {
        public void FireLowMemory() => LowMemory?.Invoke(this, EventArgs.Empty);
        public event EventHandler LowMemory;
    }

    /// <summary>Records the files it was asked to play.</summary>
    public class TestAudio : IAudio
    {
        private readonly List<string> m_played = new List<string>();
        public string[] Played { get { lock (m_played) return m_played.ToArray(); } }
        public void Play(string fileName) { lock (m_played) m_played.Add(fileName); }
    }
}
