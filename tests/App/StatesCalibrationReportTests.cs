/*
 * Drives the app's view models end to end against simulated instruments. Each test starts the
 * program through TestHost's Start in the constructor, then connects simulator devices by serial
 * with Connect. It works one feature through its commands, polls asynchronous state with WaitFor,
 * and checks models, written files and notifications. Report file dialogs are answered by a
 * FileRequest handler that is attached only for one command's Execute. Tests that connect devices
 * or change settings undo this in finally blocks or closing steps, so later tests meet the
 * instrument and store as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.IVACommon;
using Gardezo.IVACore;
using IVAApp.Data;
using IVAApp.Notifications;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.Units;
using Mirotix.Shared.Report;
using Bundle = Mirotix.Shared.Report.Version2.Bundle;
using Test = Mirotix.Shared.Report.Version2.Test;
using Xunit;
using static IVAApp.Tests.TestHost;

namespace IVAApp.Tests.App
{
    /// <summary>The states, stimulus, calibration, report, tags, notification and settings jobs through the view models, from the program's start; each puts back what it changed.</summary>
    public class StatesCalibrationReportTests
    {
        /// <summary>
        /// Serials of two simulated devices. Cable carries the return loss trace and the Port 1
        /// transmitter, and Jumper carries the OSL port and the Port 2 receiver.
        /// </summary>
        const string Cable = "SM0000000001", Jumper = "SM0000000002";
        /// <summary>
        /// These getters read AppResources on every use, so they follow whatever objects the latest
        /// Start installed rather than ones cached by an earlier test.
        /// </summary>
        static ConfigurationManager Cm => AppResources.ConfigurationManager;
        static ReportViewModel Report => AppResources.ReportViewModel;

        /// <summary>
        /// xUnit builds a new instance for every test, so Start runs once before each test.
        /// </summary>
        public StatesCalibrationReportTests() { Start(); }

        /// <summary>
        /// Waits until the device list shows the serial, connects it if needed, and waits until it
        /// is connected and has been given a port. Only then does it move the device to the
        /// requested port. It returns the device's view model so callers can read its Port or
        /// SerialNumber.
        /// </summary>
        static DeviceViewModel Connect(string serial, string port)
        {
            Assert.True(WaitFor(() => AppResources.DevicesViewModel.Devices.Any(d => d.SerialNumber == serial)));
            var dvm = AppResources.DevicesViewModel.Devices.First(d => d.SerialNumber == serial);
            // The command toggles, so running it on a device that is already connected would
            // disconnect it; it runs only when the device is down.
            if (!dvm.IsConnected) dvm.ToggleConnectionCommand.Execute(null);
            Assert.True(WaitFor(() => dvm.IsConnected && dvm.Port != null), serial + " connects");
            dvm.Port = port;
            return dvm;
        }

        /// <summary>
        /// Disconnects through the device manager rather than the view models, then blocks until
        /// every named device reports Disconnected.
        /// </summary>
        static void Disconnect(params string[] serials)
        {
            foreach (var s in serials) AppResources.DeviceManager.Disconnect(s);
            Assert.True(WaitFor(() => serials.All(s => AppResources.DeviceManager.Devices[s].State == DeviceState.Disconnected)));
        }

        /// <summary>Runs a report command whose file dialog answers the given name.</summary>
        static void ReportRequest(GalaSoft.MvvmLight.Command.RelayCommand command, string file)
        {
            // The handler answers every FileRequest with the given name. It is removed right after
            // Execute returns, so only requests raised during that call get the answer.
            EventHandler<FileRequest> h = (s, r) => r.Execute(new FileResponse { FileName = file });
            Report.FileRequest += h; command.Execute(null); Report.FileRequest -= h;
        }

        /// <summary>Waits for a notification the given ones don't hold (the manager keeps only the newest 100).</summary>
        static bool NewNotification(HashSet<string> old, int timeout_ms = 20000) =>
            WaitFor(() => AppResources.NotificationManager.Notifications.Any(n => !old.Contains(n.Id)), timeout_ms);

        /// <summary>The newest notifications, for a failure's message.</summary>
        static string Seen() => string.Join("; ", AppResources.NotificationManager.Notifications.Take(3).Select(n => n.Summary + ": " + n.Details));

        /// <summary>
        /// A snapshot of the current notification ids, taken before an action so NewNotification
        /// can tell which notifications the action added.
        /// </summary>
        static HashSet<string> Notifications() => AppResources.NotificationManager.Notifications.Select(n => n.Id).ToHashSet();

        /// <summary>
        /// Copies the embedded logo image out of the Provider into the test home once. Later calls
        /// find the file and reuse it.
        /// </summary>
        static string Photo()
        {
            var file = Path.Combine(Home, "photo.png");
            if (!File.Exists(file))
                using (var s = Provider.GetStream("Report/gardezo_hires_logo.png", FileMode.Open, FileAccess.Read))
                using (var f = File.Create(file)) s.CopyTo(f);
            return file;
        }

        /// <summary>A fresh report of a return loss trace, swept with the cable on its port and recorded by its mode, and a photo.</summary>
        static void RecordTraceAndPhoto()
        {
            // Clearing first leaves the report with exactly the two items recorded here: the trace
            // and then the photo. Other tests rely on that order.
            Report.Model.Clear();
            // Picks the first mode whose first channel's first trace is a return loss trace. The
            // view model is disposed when the block ends.
            using (var mvm = new ModeViewModel(Cm.UserState.Modes.First(m => m.Channels[0].Traces[0].Type == MeasurementType.ReturnLoss)))
            {
                var trace = mvm.SelectedChannel.SelectedTrace.Model;
                // The cable device is moved onto the port the trace measures, so the mode's sweep
                // reads from it.
                Connect(Cable, trace.Port1.Name);
                // The mode builds its sources in the background: it is started once it can be.
                Assert.True(WaitFor(() => mvm.ToggleTriggerStateCommand.CanExecute(null)), "startable: " + mvm.Model.CanStart + ", " + mvm.ModeConfigurationState + "; " + Seen());
                mvm.ToggleTriggerStateCommand.Execute(null);
                // The result is kept but asserted only after the stop, so a sweep that yields no
                // points still leaves the mode stopped.
                bool swept = WaitFor(() => trace.Points != null && trace.Points.Count > 0, 60000);
                mvm.Model.Stop();
                Assert.True(WaitFor(() => !mvm.Model.Running, 30000));
                Assert.True(swept, "swept; " + Seen());
                // Recording happens before the disconnect, while the swept points are still in the
                // trace.
                mvm.RecordCommand.Execute(null);
                Disconnect(Cable);
            }
            Report.Model.RecordPhoto(Photo(), new List<string> { "photo" });
        }

        [Fact]
        public void States_SaveResetOpen_GetsTheModesBack_AndADroppedFileImportsOnYes()
        {
            // Every file dialog from this view model is answered with the current value of answer,
            // which changes between the save and the open.
            var states = new StatesViewModel();
            string answer = "site";
            states.FileRequest += (s, r) => r.Execute(new FileResponse { FileName = answer });
            // Renaming the first mode gives a value that Reset must lose and Open must bring back.
            Cm.UserState.Modes[0].Name = "Site A";
            states.SaveState();
            states.ResetState();
            Assert.NotEqual("Site A", Cm.UserState.Modes[0].Name);
            // The save was answered with "site", yet the open and the later drop both find
            // "site.ivs" in the states directory.
            answer = "site.ivs";
            states.OpenState();
            Assert.Equal("Site A", Cm.UserState.Modes[0].Name);

            Cm.UserState.Modes[0].Name = "changed";
            string asked = null;
            // The import callback receives the dropped file's name and a continuation. Calling
            // yes() accepts the import, which puts back the saved "Site A" over "changed".
            AppResources.FileReceiver.ImportState = (name, yes) => { asked = name; yes(); };
            Assert.True(AppResources.FileReceiver.Receive(Path.Combine(AppResources.StatesDirectory, "site.ivs")));
            Assert.Equal("site.ivs", asked);
            Assert.Equal("Site A", Cm.UserState.Modes[0].Name);
            // A final reset leaves the default modes for the tests that follow.
            states.ResetState();
        }

        [Fact]
        public async Task Calibration_ListsEachPort_AndOSLOnASimulatorMarksItCalibrated()
        {
            var calVM = AppResources.CalibrationViewModel;
            // Port names of every trace other than transmission and spectrum traces. The Subset
            // check requires each of them to have an OSL calibration entry labelled with that
            // name.
            var ports = Cm.UserState.Modes.SelectMany(m => m.Channels).SelectMany(c => c.Traces)
                .Where(t => t.Type != MeasurementType.Transmission && t.Type != MeasurementType.Spectrum).Select(t => t.Port1.Name).ToHashSet();
            Assert.Subset(calVM.Cals.OfType<CalibrationModel.OSLCal>().Select(c => c.Label).ToHashSet(), ports);
            var dvm = Connect(Jumper, ports.First());
            // Starting one second early gives a margin for the later check that the calibration
            // date is not before this moment.
            var started = DateTime.UtcNow.AddSeconds(-1);
            calVM.SelectedCal = calVM.Cals.OfType<CalibrationModel.OSLCal>().First(c => c.Label == dvm.Port);
            var osl = calVM.OSLCalibrationViewModel;
            var iva = osl.Cal.Port.IVA;
            // The simulator replays each standard's recording while it is swept, and the DUT's after.
            Action<string> replay = name => Assert.True(((SimulatedSweeper)iva.Sweeper).Load(Provider, Path.Combine("Simulation", iva.Identifier, name + ".xml")));
            // Nothing has been swept yet, so Calibrate must be disabled.
            Assert.False(osl.CalibrateCommand.CanExecute(null));
            try
            {
                // Each OSLStandard value is swept in turn, with the simulator first loading the
                // recording named after that standard.
                foreach (OSLStandard std in Enum.GetValues(typeof(OSLStandard)))
                {
                    replay(std.ToString());
                    osl.SweepCommand.Execute(std);
                    Assert.True(WaitFor(() => !osl.IsCalibrating, 60000) && osl.IsSwept(std), "swept " + std);
                }
                osl.CalibrateCommand.Execute(null);
                Assert.True(WaitFor(() => !osl.IsCalibrating, 60000));
                Assert.Equal(CalStatus.Calibrated, osl.Cal.Status);
                Assert.True(osl.Cal.Date >= started, "calibrated now: " + osl.Cal.Date);

                // The file written is read back calibrated, and its correction of the DUT shows its 20 dB return loss.
                var read = new ReferencePlaneData();
                // The calibration file is located from the instrument and read fresh, apart from
                // the in-memory calibration.
                read.Read(OSLCalibrator.GetFileName(iva));
                // Passing the file's own temperature means a temperature difference cannot be what
                // decides the status; the current time is still checked.
                read.Validate(DateTime.UtcNow, read.Temperature);
                Assert.Equal(CalStatus.Calibrated, read.Status);
                replay("DUT");
                var raw = await Instrument.SimulatedInstrumentTests.SweepAsync(iva, 51);
                // Each raw point is corrected, and its return loss is computed as -20·log10|Γ|.
                // For example, |Γ| = 0.1 gives -20·(-1) = 20 dB. The mean over the 51 points must
                // lie within 0.3 dB of 20.
                Assert.InRange(raw.Average(p => -20 * Math.Log10(ComplexMath.Mag(read.GetReflectionCoefficient(p.Key, p.Value, LOInjectionSide.Low)))), 19.7, 20.3);
                Assert.Equal(51, (await Instrument.SimulatedInstrumentTests.SweepAsync(iva, 51, true)).Count);
            }
            finally
            {
                // Later sweeps want the instrument as it was.
                replay("DUT");
                // Clearing the calibration after the DUT recording is loaded leaves the instrument
                // uncalibrated for later tests.
                new OSLCalibrator(iva).ClearCal();
                Disconnect(Jumper);
            }
        }

        [Fact]
        public async Task Calibration_TransmissionOnTwoSimulators_MarksThePairCalibrated()
        {
            // Cable on Port 1 is the transmitter and Jumper on Port 2 is the receiver. Their IVA
            // objects are looked up in the device manager by serial.
            var tx = AppResources.DeviceManager.Devices[Connect(Cable, "Port 1").SerialNumber].IVA;
            var rx = AppResources.DeviceManager.Devices[Connect(Jumper, "Port 2").SerialNumber].IVA;
            // A transmission trace from Port 1 to Port 2 is created before the calibration list is
            // read, and it is disposed in finally. Single then requires exactly one transmission
            // calibration labelled for that pair.
            var trace = new TraceModel(Cm.UserState.Modes[0].Channels[0], MeasurementType.Transmission, Unit.dB,
                Cm.UserState.GetPortByName("Port 1"), Cm.UserState.GetPortByName("Port 2"));
            try
            {
                var calVM = AppResources.CalibrationViewModel;
                var cal = calVM.Cals.OfType<CalibrationModel.TransometerCal>().Single(c => c.Label == "Port 1 / Port 2");
                calVM.SelectedCal = cal;
                var vm = calVM.TransometerCalibrationViewModel;
                // Ids taken before calibrating, so the wait below can end early on any
                // notification the calibration raises.
                var old = Notifications();
                vm.CalibrateCommand.Execute(null);
                // The wait's result is ignored. The next assert decides, and on failure it reports
                // the summaries of the calibration error notifications.
                WaitFor(() => cal.Status == CalStatus.Calibrated || NewNotification(old, 0), 120000);
                Assert.True(cal.Status == CalStatus.Calibrated, string.Join("; ", AppResources.NotificationManager.Notifications
                    .Where(n => n.Type == NotificationType.CalibrationError).Select(n => n.Summary)));
                Assert.True(WaitFor(() => !vm.IsCalibrating));
                var written = new TransometerData();
                written.Read(TransometerCalibrator.GetFileName(tx));
                // The receiver points held by the transmitter's calibration must equal the ones
                // read back from the file it wrote.
                Assert.Equal(tx.Calibration.Transometer.GetOrAddReceiver(rx.Identifier).Points, written.GetOrAddReceiver(rx.Identifier).Points);

                // normalised against the same path, the sweep reads about 0 dB over the range
                tx.Transometer.SetupMeasurementSweep(false, tx.Configuration.Transometer.CalRange_kHz, new List<AbstractIVA> { rx }, 15, 101);
                var loss = new SortedList<double, double>();
                // Each calibrated result is collected into a list sorted by frequency. Add throws
                // on a repeated frequency, so every frequency must arrive once. DefaultIfEmpty
                // keeps the await from throwing when the sweep emits nothing; the count check then
                // fails instead.
                await tx.Transometer.Sweep(CancellationToken.None).Do(r => { foreach (var p in r.CalibratedResults) loss.Add(p.Key, p.Value); }).DefaultIfEmpty();
                Assert.Equal(101, loss.Count);
                // The mean must stay within ±0.1 dB, and every single point within ±0.5 dB.
                Assert.InRange(loss.Values.Average(), -0.1, 0.1);
                Assert.All(loss.Values, v => Assert.InRange(v, -0.5, 0.5));
            }
            finally
            {
                trace.Dispose();
                // Drift compensation is switched off through a static call, so it affects more
                // than this pair.
                await AbstractTransometer.SetDriftCompensation(false);
                Disconnect(Cable, Jumper);
            }
        }

        [Fact]
        public void Stimulus_AddRemove_BadPointRefused_StartSendsThePoints()
        {
            var vm = AppResources.StimulusViewModel;
            vm.Port = Connect(Cable, "Port 1").Port;
            // ToList copies the points first, because removing from the collection while
            // enumerating it would fail.
            foreach (var x in vm.Model.Points.ToList()) vm.Model.RemovePoint(x);
            vm.AddPointCommand.Execute(null);
            vm.AddPointCommand.Execute(null);
            Assert.Equal(2, vm.Model.Points.Count);
            var p = vm.Points[1];
            // 3e6 kHz (3 GHz) is converted into the point's display unit. The validator rejects
            // it, and the model keeps its 1e6 kHz, so invalid input never reaches the model.
            p.Frequency = Units.Convert(p.FrequencyUnit, 3e6, Unit.kHz);
            Assert.False(p.FrequencyValidator.IsValid);
            Assert.Equal(1e6, p.Model.Frequency_kHz);
            // 1.8e6 kHz is accepted with a dwell time of 0.2, and this point survives the removal
            // of the first one below.
            p.Frequency = Units.Convert(p.FrequencyUnit, 1.8e6, Unit.kHz);
            p.Time = 0.2;
            vm.SelectedPoint = vm.Points[0];
            vm.RemovePointCommand.Execute(null);
            Assert.Equal(new[] { 1.8e6 }, vm.Model.Points.Select(x => x.Frequency_kHz));
            // The new point comes after the 1.8e6 kHz one, at 9e5 kHz.
            vm.AddPointCommand.Execute(null);
            vm.Points[1].Frequency = Units.Convert(p.FrequencyUnit, 9e5, Unit.kHz);
            vm.Points[1].Time = 0.2;

            var seen = new HashSet<double>();
            vm.ToggleTriggerStateCommand.Execute(null);
            // While the stimulus runs, the transmitter frequency is sampled into a set until both
            // frequencies have been seen or 5 s pass. The set is checked after the stop.
            WaitFor(() => { if (vm.Model.IsRunning) seen.Add(vm.Model.Port.IVA.Transmitter.Frequency_kHz); return seen.Count == 2; }, 5000);
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.Model.IsRunning));
            Assert.Equal(new[] { 9e5, 1.8e6 }, seen.OrderBy(f => f));
            // Removes the points again so the shared stimulus view model starts empty next time.
            foreach (var x in vm.Model.Points.ToList()) vm.Model.RemovePoint(x);
            Disconnect(Cable);
        }

        [Fact]
        public void Reports_RecordTraceAndPhoto()
        {
            RecordTraceAndPhoto();
            // The view's items must follow the bundle's items one for one, in the same order.
            Assert.Equal(Report.Model.Bundle.Report.Items.Select(i => i.ID), Report.Items.Select(i => i.Model.Item.ID));
            // The order comes from RecordTraceAndPhoto: the return loss trace first, then the
            // photo.
            Assert.Equal(new[] { "ReturnLoss", "Image" }, Report.Items.Select(i => i.Model.TypeDescriptor));
            Assert.All(Report.Items, i => Assert.True(File.Exists(i.Model.ImageFileName)));
        }

        [Fact]
        public void Reports_EditItemCommentTagsAndPlot_Saved()
        {
            RecordTraceAndPhoto();
            var item = Report.Items[0];
            // The edit view model appears asynchronously. While an item is being edited, it cannot
            // be deleted.
            Report.EditCommand.Execute(item);
            Assert.True(WaitFor(() => item.EditViewModel != null));
            Assert.False(Report.DeleteCommand.CanExecute(item));
            var edit = item.EditViewModel;
            edit.Comment = "checked";
            edit.TagsViewModel.NewTagText = "Antenna";
            edit.TagsViewModel.CreateTagCommand.Execute(null);
            edit.ToggleEditPlotCommand.Execute(null);
            Assert.True(WaitFor(() => edit.EditingPlot), "plot loaded; " + Seen());
            // The plot image bytes before the zoom, to prove that the save rewrote the file.
            var oldPlot = File.ReadAllBytes(item.Model.ImageFileName);
            var axis = edit.Channel.Model.Plot.Axes.First();
            // Zooms the first axis to its lower half. For example, a shown range of 0 to 100
            // becomes 0 to 50.
            axis.Zoom(axis.ActualMinimum, (axis.ActualMinimum + axis.ActualMaximum) / 2);
            // The modified flag is set by hand here; after the save, the image file must differ
            // from oldPlot.
            edit.PlotIsModified = true;
            edit.SaveCommand.Execute(null);
            Assert.False(item.IsEditing);
            // The comment is stored on the report item itself, which is a TestPoint.
            Assert.Equal("checked", ((Mirotix.Shared.Report.Version2.TestPoint)item.Model.Item).Comment);
            Assert.Contains("Antenna", item.Model.Tags);
            Assert.NotEqual(oldPlot, File.ReadAllBytes(item.Model.ImageFileName));
        }

        [Fact]
        public void Reports_ReorderSaveOpenMerge_AndTheSitePdf()
        {
            RecordTraceAndPhoto();
            var first = Report.Items[0].Model.Item.ID;
            // Moves the item at index 0 to index 1. Both the view list and the bundle must show
            // the move.
            Report.ReorderCommand.Execute(new ReorderArgs(0, 1));
            Assert.Equal(first, Report.Items[1].Model.Item.ID);
            Assert.Equal(first, Report.Model.Bundle.Report.Items[1].ID);
            // Saved under a name without an extension; the test then expects "site report.zip" in
            // the reports directory.
            ReportRequest(Report.SaveCommand, "site report");
            var zip = Path.Combine(AppResources.ReportsDirectory, "site report.zip");
            Report.ClearCommand.Execute(null);
            Assert.Empty(Report.Items);
            // Opening the saved zip restores both items in their reordered order.
            ReportRequest(Report.OpenCommand, "site report.zip");
            Assert.True(WaitFor(() => Report.Items.Count == 2), "opened");
            Assert.Equal(first, Report.Items[1].Model.Item.ID);
            // The import callback is answered with true. The four items that follow show the
            // file's two items added to the two already open.
            AppResources.FileReceiver.ImportReport = (name, merge) => merge(true);
            Assert.True(AppResources.FileReceiver.Receive(zip));
            Assert.True(WaitFor(() => Report.Items.Count == 4), "merged");
            // The merged items are new, share the state and devices of those they copy, and have their own plot files.
            var bundle = Report.Model.Bundle;
            Assert.Equal(4, bundle.Report.Items.Select(i => i.ID).Distinct().Count());
            // After the reorder the trace sits at index 1, and its merged copy is at index 3.
            Test trace = (Test)bundle.Report.Items[1], merged = (Test)bundle.Report.Items[3];
            Assert.Equal(trace.StateId, merged.StateId);
            Assert.Equal(trace.DeviceIds, merged.DeviceIds);
            Assert.NotEqual(trace.Assets["Plot"], merged.Assets["Plot"]);
            Assert.True(File.Exists(Path.Combine(bundle.Root, merged.Assets["Plot"])));
            // Index 100 is past the end of the four items, and the item lands last.
            Report.Model.MoveItem(merged.ID, 100);
            Assert.Equal(merged.ID, bundle.Report.Items.Last().ID);

            Report.Model.Bundle.Report.Site = "Site A";
            // Every PDF file begins with the bytes "%PDF-", which is all the check below reads.
            ReportRequest(Report.GenerateReportCommand, "site test");
            var pdf = File.ReadAllBytes(Path.Combine(AppResources.ReportsDirectory, "site test.pdf"));
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
        }

        [Fact]
        public void Tags_AddRenameRemove_InTheTagsetAndScopes_RenameFollowsTheReport()
        {
            var mode = Cm.UserState.Modes[0];
            using (var mvm = new ModeViewModel(mode))
            {
                var tags = mvm.TagsViewModel;
                var trace = mvm.SelectedChannel.SelectedTrace.Model;
                // One tag is created in each of the four scopes, each named after its scope.
                foreach (var scope in new[] { TagScope.Mode, TagScope.Channel, TagScope.Trace, TagScope.Port1 })
                {
                    tags.SelectedScope = scope;
                    tags.NewTagText = "T-" + scope;
                    tags.CreateTagCommand.Execute(null);
                }
                // Each scope must hold exactly its own tag, and all four must also be in the
                // user's tagset.
                Assert.Equal(new[] { "T-Mode", "T-Channel", "T-Trace", "T-Port1" }, new[] { mode.Tags, mvm.SelectedChannel.Model.Tags, trace.Tags, trace.Port1.Tags }.Select(t => t.Single()));
                Assert.Subset(Cm.UserState.Tagset, new HashSet<string> { "T-Mode", "T-Channel", "T-Trace", "T-Port1" });

                Report.Model.Clear();
                // A report photo tagged "T-Trace" shows whether a rename reaches the report as
                // well.
                Report.Model.RecordPhoto(Photo(), new List<string> { "T-Trace" });
                // The rename dialog is answered with the new name and true.
                tags.EditTagRequest += (s, e) => e.Execute(Tuple.Create("T-Renamed", true));
                tags.SelectedTag = tags.Tags.First(t => t.Tag == "T-Trace");
                tags.EditTagCommand.Execute(null);
                Assert.Equal("T-Renamed", trace.Tags.Single());
                Assert.DoesNotContain("T-Trace", Cm.UserState.Tagset);
                Assert.Equal("T-Renamed", Report.Items.Single().Tags.Single().Tag);
                // renamed to its own name, the tag stays where it was
                tags.SelectedTag = tags.Tags.First(t => t.Tag == "T-Renamed");
                // Run on another task with a 10 s limit, so a hang while renaming a tag to its own
                // name fails the test instead of blocking it.
                Assert.True(Task.Run(() => tags.EditTagCommand.Execute(null)).Wait(10000));
                Assert.Equal("T-Renamed", trace.Tags.Single());
                Assert.Equal("T-Renamed", Report.Items.Single().Tags.Single().Tag);

                tags.SelectedTag = tags.Tags.First(t => t.Tag == "T-Channel");
                // Removing a tag from its scope leaves it in the tagset.
                tags.RemoveTagCommand.Execute(null);
                Assert.Empty(mvm.SelectedChannel.Model.Tags);
                Assert.Contains("T-Channel", Cm.UserState.Tagset);
                // Removing every tagset entry also strips the tags from the mode, trace and port,
                // as the next check shows.
                foreach (var t in Cm.UserState.Tagset.ToList()) Cm.UserState.RemoveTagsetTag(t);
                Assert.Empty(mode.Tags.Concat(trace.Tags).Concat(trace.Port1.Tags).Concat(Cm.UserState.Tagset));
            }
        }

        [Fact]
        public void Notifications_Share_SendsTheSavedList()
        {
            // A unique message, so the text found in the shared file can only come from this run.
            string message = "share " + Guid.NewGuid();
            AppResources.NotificationManager.AddSystemExceptonNotification(new InvalidOperationException(message));
            var sender = (TestFileSender)AppResources.FileSender;
            AppResources.NotificationsViewModel.ShareCommand.Execute(null);
            var file = Path.Combine(AppResources.ExternalTmpDirectory, "notifications.txt");
            // The share command writes notifications.txt to the external temporary directory, and
            // that is the last file given to the test sender.
            Assert.Equal(file, sender.Sent.Last());
            Assert.Contains(message, File.ReadAllText(file));
        }

        [Fact]
        public void Settings_UnitsUserModeContractorAndLayout_PersistInTheStore()
        {
            var app = Cm.AppState;
            var reports = AppResources.SettingsViewModel.Reports;
            // Snapshot of all seven values, put back in finally.
            var before = (app.FrequencyUnit, app.DistanceUnit, app.UserMode, app.ContractorName, app.ContractorDetails, app.ContractorLogo, reports.Layout);
            var logo = new Base64File("image", ".png", File.ReadAllBytes(Photo())).Encode();
            // The layout is flipped so that the new value differs whatever it was before.
            var set = (Unit.GHz, Unit.ft, UserMode.Advanced, "Acme Towers", "1 Mast Road", logo, reports.Layout == Orientation.Portrait ? Orientation.Landscape : Orientation.Portrait);
            try
            {
                (app.FrequencyUnit, app.DistanceUnit, app.UserMode, app.ContractorName, app.ContractorDetails, app.ContractorLogo, reports.Layout) = set;
                // A separate repository opened on the store file must already hold the new values,
                // so the setters write through to the store.
                using (var store = new Repository(Path.Combine(IVAResources.DATA_PATH, "Store.db"), true))
                {
                    var saved = store.GetAppState(store.AppState);
                    Assert.Equal(set, (saved.FrequencyUnit, saved.DistanceUnit, saved.UserMode, saved.ContractorName, saved.ContractorDetails, saved.ContractorLogo, saved.ReportLayout));
                }
                // The report's frequency unit follows the app setting.
                Assert.Equal(Unit.GHz, Report.FormatOptions.FrequencyUnit);
            }
            finally
            {
                (app.FrequencyUnit, app.DistanceUnit, app.UserMode, app.ContractorName, app.ContractorDetails, app.ContractorLogo, reports.Layout) = before;
            }
        }

        [Fact]
        public void WhatsNew_ListsTheFeaturesNewerThanTheLastVersionSeen()
        {
            var features = new FeatureManager();
            // With 1.5.2 as the last version seen, exactly the features first shipped after 1.5.2
            // are unseen, and there must be some.
            features.FireSoftwareUpgraded("1.5.2");
            Assert.Equal(FeatureInfo.All.Keys.Where(f => f.GetInfo().FirstVersion > new Version(1, 5, 2)), features.UnseenFeatures);
            Assert.NotEmpty(features.UnseenFeatures);
            // Reporting 1.6.0 as seen leaves no unseen features.
            features.FireSoftwareUpgraded("1.6.0");
            Assert.Empty(features.UnseenFeatures);
            // the core stores the program's version, so a start after 1.5.2 is an upgrade
            var app = new AppStateModel { LastRunVersion = "1.5.2" };
            Assert.Equal(AppStateModel.VersionChange.Upgrade, app.CheckAndUpdateVersion());
            Assert.Equal("1.6.0.0", app.LastRunVersion);
        }

        // The rules these rest on.

        [Fact]
        public void OSL_LeavingARunningSweepAsksFirst_CancelledSweepIsDropped()
        {
            var calVM = AppResources.CalibrationViewModel;
            var dvm = Connect(Cable, "Port 1");
            var cal = calVM.Cals.OfType<CalibrationModel.OSLCal>().First(c => c.Label == dvm.Port);
            calVM.SelectedCal = cal;
            var osl = calVM.OSLCalibrationViewModel;
            try
            {
                // The sweep of the Open standard is still running right after the command.
                osl.SweepCommand.Execute(OSLStandard.Open);
                Assert.True(osl.IsCalibrating);
                // A false prompt answer refuses to leave, so the selection snaps back and the
                // sweep keeps running.
                Popupper.PromptAnswer = false;
                calVM.SelectedCal = null;
                Assert.Same(cal, calVM.SelectedCal);
                Assert.True(osl.IsCalibrating);
                // With a true answer, Cancel stops the sweep, and the cancelled Open sweep is not
                // counted as swept.
                Popupper.PromptAnswer = true;
                calVM.CancelCommand.Execute(null);
                Assert.True(WaitFor(() => !osl.IsCalibrating));
                Assert.False(osl.IsSwept(OSLStandard.Open));
            }
            finally
            {
                // Reset in finally so later tests are not met with refusals.
                Popupper.PromptAnswer = true;
                Disconnect(Cable);
            }
        }

        [Fact]
        public void Report_MergingANewerVersionKeepsIt_OpeningAFileThatIsNoReportLeavesItEmpty_BothNotify()
        {
            Report.Model.Clear();
            Report.Model.RecordPhoto(Photo(), new List<string>());
            var newer = Directory.CreateDirectory(Path.Combine(Home, "newer")).FullName;
            // A bundle declaring Version 3 with empty devices, states and reports. The test
            // expects the merge to raise the newer-version notification and keep the one photo.
            File.WriteAllText(Path.Combine(newer, Bundle.BUNDLE_FILE), "<Bundle Version=\"3\"><Devices/><States/><Reports/></Bundle>");
            Directory.CreateDirectory(AppResources.ReportsDirectory);
            Zipper.CreateZip(Path.Combine(AppResources.ReportsDirectory, "newer.zip"), newer);
            var old = Notifications();
            ReportRequest(Report.MergeCommand, "newer.zip");
            Assert.True(WaitFor(() => AppResources.NotificationManager.Notifications.Any(n => !old.Contains(n.Id) && n.Summary == "Reports_NewerVersion_Summary")), Seen());
            Assert.Single(Report.Items);

            // Renaming the bundle file leaves a zip with no bundle in it. Opening that zip
            // notifies and leaves the report empty.
            File.Move(Path.Combine(newer, Bundle.BUNDLE_FILE), Path.Combine(newer, "other.xml"));
            Zipper.CreateZip(Path.Combine(AppResources.ReportsDirectory, "none.zip"), newer);
            old = Notifications();
            ReportRequest(Report.OpenCommand, "none.zip");
            Assert.True(NewNotification(old));
            Assert.True(WaitFor(() => Report.Items.Count == 0));
        }
    }
}
