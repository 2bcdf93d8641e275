/*
 * Tests the app core through the AppResources singletons that TestHost.Start brings up. Each test
 * drives the two simulated instruments through view-model commands and uses WaitFor for changes
 * that happen asynchronously. The managers and the store persist from test to test, so Dispose
 * resets the battery alarms and disconnects every device. Tests that change the user state put it
 * back, and some tests call Dispose partway through to disconnect before going on. Other tests
 * build their own NotificationManager, FeatureManager, Repository or Store on files under Home, to
 * check one rule away from the shared app.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Gardezo.IVACommon;
using Gardezo.IVACore;
using IVAApp.Data;
using IVAApp.Notifications;
using Newtonsoft.Json.Linq;
using Xunit;
using static IVAApp.Tests.TestHost;

namespace IVAApp.Tests.App
{
    /// <summary>The app core from AppResources.Init on; each test leaves the instruments disconnected and their alarms off.</summary>
    public class AppCoreTests : IDisposable
    {
        /// <summary>
        /// Serial numbers the device list must show for the simulated instruments; Connect waits
        /// until the wanted one appears.
        /// </summary>
        const string Cable = "SM0000000001", Jumper = "SM0000000002";
        /// <summary>
        /// Shorthands over the app-wide objects, so every test reads and changes the same managers.
        /// </summary>
        static ConfigurationManager Cm => AppResources.ConfigurationManager;
        static NotificationManager Nm => AppResources.NotificationManager;
        static DeviceModel Device(string serial) => AppResources.DeviceManager.Devices[serial];

        /// <summary>
        /// xUnit builds a new instance for each test, so Start runs before every test and Dispose
        /// after it.
        /// </summary>
        public AppCoreTests() { Start(); }

        /// <summary>
        /// Also called partway through some tests to disconnect the instruments before the test
        /// goes on.
        /// </summary>
        public void Dispose()
        {
            var devices = AppResources.DeviceManager.Devices.Values;
            // Alarms are reset on every listed device, connected or not, so no battery
            // notification is left for the next test.
            foreach (var d in devices) { d.IVA.BatteryShutdownAlarm.Reset(); d.IVA.BatteryWarningAlarm.Reset(); }
            AppResources.DeviceManager.DisconnectAll();
            // Either condition counts, so a device that the shutdown alarm has already turned off
            // also passes.
            Assert.True(WaitFor(() => devices.All(d => d.State == DeviceState.Disconnected || !d.IVA.IsConnected)));
        }

        /// <summary>
        /// Toggles the connection, so calling this for an instrument that is already connected
        /// would disconnect it. It returns only once the view model shows the device as connected
        /// with a port assigned.
        /// </summary>
        static DeviceViewModel Connect(string serial)
        {
            Assert.True(WaitFor(() => AppResources.DevicesViewModel.Devices.Any(d => d.SerialNumber == serial)));
            var dvm = AppResources.DevicesViewModel.Devices.First(d => d.SerialNumber == serial);
            dvm.ToggleConnectionCommand.Execute(null);
            Assert.True(WaitFor(() => dvm.IsConnected && dvm.Port != null));
            return dvm;
        }

        /// <summary>
        /// One below the start of the alarm's range; for a range starting at 20 it gives 19, which
        /// the battery tests take as raising the alarm.
        /// </summary>
        static void SetBatteryBelow(Alarm alarm) => alarm.Update(alarm.Range.Start - 1);

        /// <summary>
        /// Uses the channel's second trace as the operand, or creates a return-loss trace when
        /// there is only one trace. First throws if no Subtract option with that operand is
        /// offered.
        /// </summary>
        static TraceModel SetTraceMath(UserStateModel state)
        {
            var channel = state.Modes[0].Channels[0];
            var operand = channel.Traces.Count > 1 ? channel.Traces[1] : ConfigurationManager.CreateReturnLossTrace(channel);
            var trace = channel.Traces[0];
            trace.TraceMath = trace.TraceMathOptions.First(m => m.Operation == TraceMathOperation.Subtract && m.Operand == operand);
            return trace;
        }

        [Fact]
        public void Init_BuildsManagersAndViewModels_WithStateInTheStore()
        {
            Assert.StartsWith(Home, IVAResources.DATA_PATH);
            Assert.All(new object[] { Nm, AppResources.DeviceManager, AppResources.FeatureManager, Cm, AppResources.CalibrationViewModel,
                AppResources.ReportModel, AppResources.NavigationViewModel, AppResources.SettingsViewModel, AppResources.DevicesViewModel,
                AppResources.LimitsViewModel, AppResources.NotificationsViewModel, AppResources.ReportViewModel, AppResources.FileReceiver,
                AppResources.StimulusViewModel }, Assert.NotNull);
            Assert.Equal(new Version(1, 2, 3), AppResources.DeviceManager.FirmwareVersion);
            // Reads the store file the app itself uses, to check that the running state was
            // written to it.
            using (var store = new Repository(Path.Combine(IVAResources.DATA_PATH, "Store.db"), true))
            {
                Assert.Equal(Cm.AppState.Id, store.AppState);
                Assert.Equal(Cm.UserState.Modes.Select(m => m.Name), store.GetUserState(Cm.AppState, store.UserState).Modes.Select(m => m.Name));
            }
        }

        [Fact]
        public void Devices_ListsSimulated_ConnectsIdentifiesDisconnects()
        {
            Assert.True(WaitFor(() => AppResources.DevicesViewModel.Devices.Count(d => d.SerialNumber == Cable || d.SerialNumber == Jumper) == 2));
            var seen = new List<IVAState>();
            // The handler is static and may run on a thread other than the test's, hence the lock
            // on seen.
            IVAManager.IVAStateChangedHandler onState = (d, from, to) => { if (d.Identifier == Cable) lock (seen) seen.Add(to); };
            IVAManager.StateChanged += onState;
            // The handler is removed in finally, so a failed assert does not leave it on
            // IVAManager for later tests.
            try
            {
                var dvm = Connect(Cable);
                // The exact order is required; an extra or missing state fails the test.
                Assert.Equal(new[] { IVAState.Connecting, IVAState.DownloadingCalibration, IVAState.Connected }, seen);
                Assert.Equal(2750000, Device(Cable).IVA.Configuration.InputFrequencyBand_kHz.End);
                Assert.Equal(SimulatedIVA.SIMULATOR_MODEL_NUMBER + " 1.2.3", dvm.Model + " " + dvm.FirmwareVersion);
                Assert.Same(Device(Cable), Cm.UserState.GetPortByName(dvm.Port, false).Device);
                // Identify toggles, so the second Execute turns it off again.
                dvm.IdentifyCommand.Execute(null);
                Assert.True(dvm.IsIdentifying);
                dvm.IdentifyCommand.Execute(null);
                Assert.False(dvm.IsIdentifying);
                dvm.ToggleConnectionCommand.Execute(null);
                Assert.True(WaitFor(() => Device(Cable).State == DeviceState.Disconnected));
                Assert.Equal(IVAState.Disconnected, seen.Last());
            }
            finally { IVAManager.StateChanged -= onState; }
        }

        [Fact]
        public void Devices_PortAssignment_FoundAgainByNewConfigurationManager()
        {
            var dvm = Connect(Cable);
            // Always picks the port the device is not on, so the assignment is a real change.
            string target = dvm.Port == "Port 2" ? "Port 1" : "Port 2";
            dvm.Port = target;
            Assert.Equal(target, Cm.UserState.GetPortByDevice(Device(Cable)).Name);
            Dispose();
            // Built on the same DeviceManager, it must read the assignment made above from the
            // stored state. CreateDelegate binds its non-public handler by name, so -= matches the
            // handler it added.
            var again = new ConfigurationManager(new NotificationManager(), AppResources.DeviceManager, new FeatureManager());
            // The app has one; this second one must not take the instruments when they connect later.
            foreach (var d in AppResources.DeviceManager.Devices.Values)
                d.PropertyChanged -= (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), again, "OnDevicePropertyChanged");
            Assert.Equal(target, again.PortAssignment[Cable]);
        }

        [Fact]
        public void Devices_BatteryAlarm_RaisesItsNotification()
        {
            var dvm = Connect(Cable);
            // The alert count is taken before the alarm is raised, so only the alerts that follow
            // are searched.
            int alerts = Popupper.Alerts.Length;
            SetBatteryBelow(Device(Cable).IVA.BatteryWarningAlarm);
            var n = Nm.Notifications.First(x => x.Type == NotificationType.BatteryWarning && x.Summary.StartsWith(dvm.Port + ":"));
            Assert.False(n.IsClearable);
            Assert.Contains(AppResources.NotificationsViewModel.Notifications, x => x.Id == n.Id);
            Assert.Contains("Battery Low: " + n.Summary, Popupper.Alerts.Skip(alerts));
            // Resetting the alarm must remove its notification as well.
            Device(Cable).IVA.BatteryWarningAlarm.Reset();
            Assert.DoesNotContain(Nm.Notifications, x => x.Type == NotificationType.BatteryWarning);
        }

        [Fact]
        public void Notifications_ErrorShown_SavedToAFile_Cleared()
        {
            var nvm = AppResources.NotificationsViewModel;
            // The Guid makes the message unique, so Single and Contains match only this test's
            // notification, even in a store kept from earlier tests.
            string message = "boom " + Guid.NewGuid();
            Nm.AddSystemExceptonNotification(new InvalidOperationException(message));
            Assert.Equal("Unexpected Error", nvm.Notifications.Single(x => x.Summary == message).Title);
            // Stored, though the test host's store was new when the app started (a first run).
            using (var store = new Repository(Path.Combine(IVAResources.DATA_PATH, "Store.db"), true))
                Assert.Contains(store.Notifications.Select(store.GetNotification), x => x.Summary == message);
            // Stays null if SaveCommand raises no FileRequest, and Execute below then fails the
            // test.
            FileRequest request = null;
            EventHandler<FileRequest> onRequest = (s, r) => request = r;
            nvm.FileRequest += onRequest;
            nvm.SaveCommand.Execute(null);
            nvm.FileRequest -= onRequest;
            request.Execute(new FileResponse { FileName = "saved" });
            Assert.Contains("Summary: " + message, File.ReadAllText(Path.Combine(AppResources.ExternalTmpDirectory, "saved.txt")));
            nvm.ClearCommand.Execute(null);
            Assert.DoesNotContain(Nm.Notifications, x => x.IsClearable);
            Assert.DoesNotContain(nvm.Notifications, x => x.Summary == message);
            // a time not marked as UTC is shown as UTC
            var unmarked = new NotificationViewModel(new Notification("unmarked", new DateTime(2024, 1, 2, 3, 4, 0), NotificationType.Error, "t", "s", null)).Created;
            Assert.StartsWith("2024-01-02", unmarked);
            Assert.EndsWith("(UTC)", unmarked);
        }

        [Fact]
        public void Subscription_None_ImportStripsTraceMath()
        {
            // Under the subscription the test host starts with, importing the exported state must
            // turn the math on every trace into a no-op and add a notification that says so.
            SetTraceMath(Cm.UserState);
            string file = Path.Combine(Home, "math.ivs");
            Cm.ExportUserState(file);
            var result = Cm.ImportUserState(file);
            Assert.True(result.Success);
            Assert.All(Cm.UserState.Modes.SelectMany(m => m.Channels).SelectMany(c => c.Traces), t => Assert.True(t.TraceMath.IsNop));
            Assert.Contains(result.Notifications, x => x.Summary == Strings.T("Notification_CannotLoadTraceMathInStateFileDueToSubscriptionLevel"));
            // Restores the shared user state for the tests that follow.
            Cm.ResetUserState();
        }

        // The rules these rest on.

        [Fact]
        public void Ports_ChoosingAPortTakenByAnother_MovesThatOne()
        {
            var cable = Connect(Cable);
            var jumper = Connect(Jumper);
            string taken = jumper.Port;
            // The cable takes the jumper's port, so the jumper must move to another port, and the
            // view model and the user state must agree on where it went.
            cable.Port = taken;
            Assert.Equal(taken, Cm.UserState.GetPortByDevice(Device(Cable)).Name);
            Assert.NotEqual(taken, jumper.Port);
            Assert.Equal(jumper.Port, Cm.UserState.GetPortByDevice(Device(Jumper)).Name);
        }

        [Fact]
        public void Battery_Shutdown_EscalatesToCritical_AndTurnsTheDeviceOff()
        {
            var dvm = Connect(Cable);
            var iva = Device(Cable).IVA;
            // The warning alarm is raised first, so the shutdown alarm must replace that
            // notification rather than add to it.
            SetBatteryBelow(iva.BatteryWarningAlarm);
            int alerts = Popupper.Alerts.Length;
            SetBatteryBelow(iva.BatteryShutdownAlarm);
            Assert.Contains(Popupper.Alerts.Skip(alerts), a => a.StartsWith("Battery Critical: " + dvm.Port));
            Assert.Contains(Nm.Notifications, x => x.Type == NotificationType.BatteryCritical);
            Assert.DoesNotContain(Nm.Notifications, x => x.Type == NotificationType.BatteryWarning);
            Assert.True(WaitFor(() => !iva.IsConnected));
        }

        [Fact]
        public void Battery_AfterAStateImport_OneNotificationPerDevice()
        {
            Connect(Cable);
            // Disconnects before the export; connecting again after the import must not leave two
            // notifications for the one device.
            Dispose();
            string file = Path.Combine(Home, "plain.ivs");
            Cm.ExportUserState(file);
            Cm.ImportUserState(file);
            Connect(Cable);
            SetBatteryBelow(Device(Cable).IVA.BatteryWarningAlarm);
            Assert.Single(Nm.Notifications, x => x.Type == NotificationType.BatteryWarning);
        }

        [Fact]
        public void NotificationManager_KeepsTheNewest100_ClearKeepsPinned()
        {
            // A manager apart from the app; the view model is made first, so it has to follow the
            // changes that come after.
            var nm = new NotificationManager();
            var nvm = new NotificationsViewModel(nm);
            var pinned = new Notification(NotificationType.BatteryWarning, "BatteryLow", "x") { IsClearable = false };
            nm.AddBackgroundNotification(pinned);
            for (int i = 0; i < 100; i++) nm.AddNotification(new Notification(NotificationType.Message, "t", "n" + i));
            // After 101 additions the list holds exactly the 100 messages in the order they were
            // added, so the pinned one added first is no longer among them.
            Assert.Equal(Enumerable.Range(0, 100).Select(i => "n" + i), nm.Notifications.Select(x => x.Summary));
            // Put back so that Clear has a notification that is not clearable to keep.
            nm.InsertNotification(pinned);
            nm.ClearNotifications();
            Assert.Equal(new[] { pinned.Id }, nvm.Notifications.Select(x => x.Id));
        }

        [Fact]
        public void ImportUserState_MissingOrNewerFile_LeavesTheStateAlone()
        {
            string state = Cm.UserState.Id, newer = Path.Combine(Home, "newer.ivs");
            // A missing file throws instead of returning a failed result.
            Assert.Throws<FileNotFoundException>(() => Cm.ImportUserState(Path.Combine(Home, "none.ivs")));
            // A raw Store writes a root that claims a version one past the latest. The import must
            // refuse it with a notification naming the file, and the user state must stay the
            // same.
            using (var store = new Store(newer, false))
                store.Put("root", new JObject(new JProperty("version", Repository.LATEST_VERSION + 1)));
            var result = Cm.ImportUserState(newer);
            Assert.False(result.Success);
            Assert.Equal(new[] { newer }, result.Notifications.Single().SummaryParameters);
            Assert.Equal(state, Cm.UserState.Id);
        }

        [Fact]
        public void CoerceUserState_AtTier1_KeepsTraceMath()
        {
            var state = new UserStateModel();
            state.Stimulus = new StimulusModel(state);
            // A standalone state with one mode and one channel, so the app's own state is not
            // touched.
            ConfigurationManager.CreateReturnLossTrace(ConfigurationManager.CreateChannel(ConfigurationManager.CreateMode(Cm.AppState, state, "m")));
            var trace = SetTraceMath(state);
            var tier1 = new FeatureManager();
            tier1.Debug_SetActiveSubscription(Subscription.Tier1);
            var result = new UpgradeResult(true);
            // At Tier1 the coercion must keep the math and add no notification.
            tier1.CoerceUserState(state, result);
            Assert.False(trace.TraceMath.IsNop);
            Assert.Empty(result.Notifications);
        }

        [Fact]
        public void Settings_WhatsNewAndLegal_RaiseTheLatestFeaturesAndTheLegalText()
        {
            var settings = AppResources.SettingsViewModel;
            List<Feature> features = null;
            string legal = null;
            EventHandler<List<Feature>> onWhatsNew = (s, e) => features = e;
            EventHandler<string> onLegal = (s, e) => legal = e;
            settings.ViewWhatsNewRequest += onWhatsNew;
            settings.ViewLicensingRequest += onLegal;
            try
            {
                settings.ViewWhatsNewCommand.Execute(null);
                settings.ViewLicensingCommand.Execute(null);
            }
            finally
            {
                settings.ViewWhatsNewRequest -= onWhatsNew;
                settings.ViewLicensingRequest -= onLegal;
            }
            Assert.Equal(AppResources.FeatureManager.LatestFeatures, features);
            Assert.Contains("Newtonsoft.Json", legal);

            // the program's own version lists the features that came with it
            var before = Mirotix.Platform.SoftwareInfo.Assembly;
            // SoftwareInfo is static, so the assembly that was there before is put back in
            // finally. With this assembly as the program's, LatestFeatures must be just the
            // features first shipped in 1.6.0.
            Mirotix.Platform.SoftwareInfo.Assembly = typeof(FeatureManager).Assembly;
            try
            {
                Assert.Equal(FeatureInfo.All.Keys.Where(f => f.GetInfo().FirstVersion == new Version(1, 6, 0)), new FeatureManager().LatestFeatures);
            }
            finally { Mirotix.Platform.SoftwareInfo.Assembly = before; }
        }

        [Fact]
        public void Repository_Version2MaximumLimit_StaysLevelAfterTheRootIsRestamped()
        {
            // A fresh name for each run, so no file from an earlier run is reused.
            string file = Path.Combine(Home, "v2-" + Guid.NewGuid().ToString("N") + ".db");
            var state = new UserStateModel();
            state.Stimulus = new StimulusModel(state);
            var limit = new Mirotix.Platform.Plots.Limit(ConfigurationManager.NewId()) { Type = Mirotix.Platform.Plots.LimitType.Maximum, Label = "old", X1 = 1, X2 = 2, Y1 = -10, Y2 = -20, XUnit = Mirotix.Platform.Units.Unit.GHz, YUnit = Mirotix.Platform.Units.Unit.dB };
            state.AddLimit(limit);
            using (var repo = new Repository(file, false)) { repo.PutLimit(limit); repo.PutStimulus(state.Stimulus); repo.PutUserState(state); repo.UserState = state.Id; }
            // Rewrites the root as version 2 over data written by the current model.
            using (var store = new Store(file, false))
                store.Put("root", new JObject(new JProperty("version", 2), new JProperty("appState", null), new JProperty("state", state.Id), new JProperty("notifications", new JArray())));
            // Reading the state and clearing the notifications writes the root again at the latest
            // version.
            using (var repo = new Repository(file, false)) { repo.GetUserState(Cm.AppState, repo.UserState); repo.ClearNotifications(); }
            using (var repo = new Repository(file, true))
            {
                Assert.Equal(Repository.LATEST_VERSION, repo.Version);
                // The limit was written with Y2 at -20. After the restamp and a reopen it must
                // read -10, level with Y1.
                Assert.Equal(-10, repo.GetUserState(Cm.AppState, repo.UserState).Limits.Single().Y2);
            }
        }

        [Fact]
        public void LimitDecorator_Disposed_LeavesThePlot_AndALimitTypeChangeDoesNotThrow()
        {
            var plot = new OxyPlot.PlotModel();
            var decorator = new OxyPlotDecorator(plot, "x", "y");
            var limit = new Mirotix.Platform.Plots.Limit("limit") { Type = Mirotix.Platform.Plots.LimitType.Maximum, XUnit = Mirotix.Platform.Units.Unit.kHz, YUnit = Mirotix.Platform.Units.Unit.dB, X1 = 600000, X2 = 700000, Y1 = -10, Y2 = -10 };
            decorator.BindLimitResult(new Mirotix.Platform.Plots.LimitResult(limit));
            // Binding a limit result must add annotations to the plot, and Dispose must remove
            // them.
            Assert.NotEmpty(plot.Annotations);
            decorator.Dispose();
            Assert.Empty(plot.Annotations);
            // No assertion follows; the test fails only if this change throws after the decorator
            // has been disposed.
            limit.Type = Mirotix.Platform.Plots.LimitType.Minimum;
        }
    }
}
