/*
 * Drives the app's measurement view models against a simulated device and checks what they
 * produce. The constructor connects the device and creates a mode through the AddMode page; Sweep
 * and Continuous run that mode's trigger and wait for data; each test then asserts on the selected
 * trace's data, markers, limits, plot axes or files. Dispose stops the trigger, removes the mode
 * and disconnects. The AppResources singletons outlive each test, so any test that adds a limit,
 * changes BeepOnFail or sets Popupper.ChooseFileAnswer undoes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IVAApp.Notifications;
using Mirotix.Platform;
using Mirotix.Platform.Units;
using OxyPlot;
using Xunit;
using static IVAApp.Tests.TestHost;
using MarkerType = Mirotix.Platform.Plots.MarkerType;

namespace IVAApp.Tests.App
{
    /// <summary>
    /// The measurement jobs through the view models. Each test connects the simulated cable (5 m into a 0.2 reflection)
    /// as the Devices page does and adds a mode from the AddMode page; both are removed and disconnected after.
    /// </summary>
    public class MeasurementTests : IDisposable
    {
        /// <summary>
        /// The configuration, navigation and notification singletons are shared by every test in
        /// the run, so changes made through them persist unless a test or Dispose undoes them.
        /// </summary>
        static ConfigurationManager Cm => AppResources.ConfigurationManager;
        static NavigationViewModel Nav => AppResources.NavigationViewModel;
        static NotificationManager Nm => AppResources.NotificationManager;
        readonly DeviceViewModel device;
        readonly ModeModel mode;
        readonly ModeViewModel vm;
        /// <summary>
        /// Ch, Tr and Trace are read again on each access, so they follow selection changes; after
        /// TraceAddCommand, for instance, they refer to the new trace.
        /// </summary>
        ChannelViewModel Ch => vm.SelectedChannel;
        TraceViewModel Tr => Ch.SelectedTrace;
        TraceModel Trace => Tr.Model;
        /// <summary>
        /// The real parts of the selected trace's output values, in point order; this throws
        /// NullReferenceException until a sweep has set OutputData.
        /// </summary>
        double[] Ys => Trace.OutputData.Points.Values.Select(v => v.Real).ToArray();

        public MeasurementTests()
        {
            // The device list fills asynchronously, so the predicate both tests for the simulated
            // serial number and captures the match through the assignment.
            Start();
            DeviceViewModel found = null;
            Assert.True(WaitFor(() => (found = AppResources.DevicesViewModel.Devices.FirstOrDefault(d => d.SerialNumber == "SM0000000001")) != null));
            device = found;
            // Connects as the Devices page would, then waits until the connection is up and a port
            // has been assigned.
            device.ToggleConnectionCommand.Execute(null);
            Assert.True(WaitFor(() => device.IsConnected && device.Port != null));
            device.Port = "Port 1";     // where a new mode's trace measures
            // The test treats selecting the AddMode page as the step that creates the mode; it
            // then takes that mode from the selected page and wraps it in a view model of its own,
            // which Dispose releases.
            Nav.SelectedPage = Nav.PageShortcuts.First(p => p.PageType == NavigationViewModel.PageType.AddMode);
            mode = Nav.SelectedPage.Mode;
            vm = new ModeViewModel(mode);
        }

        /// <summary>
        /// Stops a running trigger and waits for it before disposing the view model, so no sweep is
        /// still writing into a disposed mode.
        /// </summary>
        public void Dispose()
        {
            if (vm.TriggerStateIsRunning) vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning));
            vm.Dispose();
            // The rename-and-remove test has already removed the mode itself, so removal only
            // happens when the mode is still present.
            if (Cm.UserState.Modes.Contains(mode)) Cm.UserState.RemoveMode(mode);
            Nav.SelectedPage = Nav.PageShortcuts.First(p => p.PageType == NavigationViewModel.PageType.Devices);
            // The no-instrument test moves the device off Port 1; resetting the port here keeps
            // later tests measuring on Port 1.
            device.Port = "Port 1";
            AppResources.DeviceManager.DisconnectAll();
            // Waits until every device reports Disconnected, so the next constructor starts from a
            // fresh connection.
            Assert.True(WaitFor(() => AppResources.DeviceManager.Devices.Values.All(d => d.State == DeviceState.Disconnected)));
        }

        /// <summary>What a plot view does on screen: update the axes from the series, and draw.</summary>
        static void Render(PlotModel plot) { lock (plot.SyncRoot) SvgExporter.ExportToString(plot, 800, 500, false); }

        /// <summary>
        /// Changes the type first when one is given, then runs one AllSingle sweep. It waits up to
        /// 5 s for starting to be allowed and up to 60 s for the run to end with output data, then
        /// renders so the axes' actual ranges are computed.
        /// </summary>
        void Sweep(MeasurementType? type = null)
        {
            if (type != null) Trace.Type = type.Value;
            vm.TriggerMode = Trigger.AllSingle;
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null), 5000));
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning && Trace.OutputData != null, 60000));
            Render(Ch.Model.Plot);
        }

        /// <summary>Sweeps continuously until count whole sweeps came, stops, and gives their y values.</summary>
        double[][] Continuous(int count)
        {
            // The handler runs on whichever thread raises PropertyChanged while the test thread
            // polls the count, so every access to the list takes its lock.
            var sweeps = new List<double[]>();
            System.ComponentModel.PropertyChangedEventHandler capture = (s, e) =>
            {
                // Only whole sweeps are kept: the update must mark the end of a sweep and carry
                // NumPoints points, so partial updates raised during a sweep are skipped.
                if (e.PropertyName == TraceModel.OutputDataPropertyName && Trace.OutputData is Mirotix.Platform.Plots.TraceData d && d.EndOfSweep && d.Points.Count == Trace.NumPoints)
                    lock (sweeps) sweeps.Add(d.Points.Values.Select(v => v.Real).ToArray());
            };
            // Subscribes before the trigger starts, so the first sweep is not missed.
            Trace.PropertyChanged += capture;
            vm.TriggerMode = Trigger.AllContinuous;
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null), 5000));
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => { lock (sweeps) return sweeps.Count >= count; }, 60000));
            // The same command stops the run. Sweeps that finish before the unsubscribe are still
            // added, so the returned array can hold more than count sweeps.
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning));
            Trace.PropertyChanged -= capture;
            lock (sweeps) return sweeps.ToArray();
        }

        [Fact]
        public void Mode_AddedFromAddModePage_RenamedAndRemoved()
        {
            // The new mode starts with exactly one channel holding one return-loss trace. The
            // rename handler answers the request at once, so the name has already changed by the
            // next assert.
            Assert.Contains(mode, Cm.UserState.Modes);
            Assert.Same(mode, Nav.SelectedPage.Mode);
            Assert.Equal(MeasurementType.ReturnLoss, Assert.Single(Assert.Single(mode.Channels).Traces).Type);
            vm.ModeRenameRequest += (s, e) => e.Execute("Cable A");
            vm.ModeRenameCommand.Execute(null);
            Assert.Equal("Cable A", mode.Name);
            // Removing through the page's command must drop the mode from the user state and its
            // shortcut from navigation.
            Nav.SelectedPage.RemoveModeCommand.Execute(null);
            Assert.DoesNotContain(mode, Cm.UserState.Modes);
            Assert.DoesNotContain(Nav.PageShortcuts, p => p.Mode == mode);
        }

        [Fact]
        public void Channel_RefusesStartAboveStop_AcceptsGoodRange()
        {
            var unit = Cm.AppState.FrequencyUnit;
            var before = Ch.Model.Range_kHz;
            // A start above the stop is refused by the validator: the mode is Invalid, it cannot
            // start, and the model's range is left unchanged.
            Ch.StartFrequency = Ch.StopFrequency + 1;
            Assert.False(Ch.StartFrequencyValidator.IsValid);
            Assert.Equal(ModeViewModel.ConfigurationState.Invalid, vm.ModeConfigurationState);
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
            Assert.Equal(before, Ch.Model.Range_kHz);
            // Values are given in kHz and converted into whatever frequency unit the app is set
            // to; Units.Convert takes the target unit first and the source unit last.
            Ch.StartFrequency = Units.Convert(unit, 1000000, Unit.kHz);
            Ch.StopFrequency = Units.Convert(unit, 2000000, Unit.kHz);
            Assert.True(Ch.IsConfigurationValid);
            Assert.Equal((1000000.0, 2000000.0), (Trace.Range_kHz.Start, Trace.Range_kHz.End));
            // Moving the centre keeps the 1,000,000 kHz span: a centre of 1,600,000 gives
            // 1,100,000 to 2,100,000 kHz, and the start box then shows 1,100,000 kHz in the app's
            // unit.
            Ch.CenterFrequency = Units.Convert(unit, 1600000, Unit.kHz);     // the same span about another centre
            Assert.Equal(1100000.0, Trace.Range_kHz.Start, 3);
            Assert.Equal(2100000.0, Trace.Range_kHz.End, 3);
            Assert.Equal(Units.Convert(unit, 1100000, Unit.kHz), Ch.StartFrequency, 6);
            // a start past the range's end while the typed stop is refused leaves the range in order
            Ch.StopFrequency = Units.Convert(unit, 3000000, Unit.kHz);
            Ch.StartFrequency = Units.Convert(unit, 2200000, Unit.kHz);
            // The end is still 2,100,000 kHz, so the stop of 3,000,000 never reached the model,
            // and the start of 2,200,000 must not leave the range reversed.
            Assert.Equal(2100000.0, Ch.Model.Range_kHz.End, 3);
            Assert.True(Ch.Model.Range_kHz.Start < Ch.Model.Range_kHz.End);
            Assert.True(Trace.Range_kHz.Start < Trace.Range_kHz.End);
        }

        [Fact]
        public void Mode_CannotStart_WithNoInstrumentOnItsPort()
        {
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null)));
            // The trace measures on Port 1, so moving the only instrument to a free port leaves
            // the mode with nothing to sweep.
            device.Port = Cm.UserState.Ports.First(p => p.Device == null).Name;   // moved to a free port
            Assert.True(WaitFor(() => !mode.CanStart));
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
        }

        [Fact]
        public void SingleSweep_ReturnLoss_FillsWithTheRecording()
        {
            Sweep();
            // The trace's plotted points must cover every point of the sweep.
            Assert.Equal(Trace.NumPoints, Trace.Points.Count);
            // The recording's return loss is 13.98 + sqrt(f/GHz) dB at each frequency, and the sweeper's noise.
            var errors = Trace.OutputData.Points.Select(p => -p.Value.Real - (13.98 + Math.Sqrt(Units.Convert(Unit.GHz, p.Key, Trace.OutputData.XUnit)))).ToList();
            // The mean error must lie within 0.3 dB and the worst single point within 2 dB;
            // Progress must be null once the sweep has finished.
            Assert.InRange(errors.Average(), -0.3, 0.3);
            Assert.InRange(errors.Max(Math.Abs), 0, 2.0);
            Assert.Null(Tr.Progress);
        }

        [Fact]
        public void Start_DuringASourcesRebuild_SweepsOnceItIsDone()
        {
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null), 5000));
            vm.TriggerMode = Trigger.AllSingle;
            // The mode's lock, held here, keeps the rebuild that a new number of points asks for waiting until the start is in.
            lock (typeof(ModeModel).GetField("m_lock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(mode))
            {
                // Halving the point count calls for a rebuild that cannot take the held lock, so
                // the start request goes in first; after release, both have to complete.
                Ch.NumPoints = Trace.NumPoints / 2;
                vm.ToggleTriggerStateCommand.Execute(null);
            }
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning && Trace.OutputData != null, 60000));
            // The points must match the halved count, so the sweep ran after the rebuild and not
            // on the old sources.
            Assert.Equal(Trace.NumPoints, Trace.Points.Count);
        }

        [Fact]
        public void SelectedTrigger_WhileRunning_DropsTheOtherSource_AndCanStartFollowsTheSelectedTrace()
        {
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null), 5000));
            var returnLoss = Tr;
            // The test relies on the new trace becoming the selected one, so Trace and Tr refer to
            // it from here on.
            Ch.TraceAddCommand.Execute(null);       // a spectrum trace on the same port, with a source of its own
            Trace.Type = MeasurementType.Spectrum;
            var spectrum = Tr;
            // The error count is taken now, so dropping the spectrum's source mid-sweep can be
            // shown to raise no error notification.
            var errors = Nm.Notifications.Count(n => n.Type == NotificationType.Error);
            vm.TriggerMode = Trigger.AllContinuous;
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null), 5000));
            vm.ToggleTriggerStateCommand.Execute(null);
            // A non-null Progress is used as the sign that a trace is sweeping.
            Assert.True(WaitFor(() => spectrum.Progress != null));
            Ch.SelectedTrace = returnLoss;
            vm.TriggerMode = Trigger.SelectedContinuous;    // the spectrum's source is dropped while it sweeps
            Assert.True(WaitFor(() => spectrum.Progress == null && returnLoss.Progress != null));
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning));
            Assert.Equal(errors, Nm.Notifications.Count(n => n.Type == NotificationType.Error));
            // With the spectrum selected and moved to a free port, the Selected trigger mode has
            // nothing to run; the test then expects CanStart to be true again once the trigger
            // mode is AllSingle.
            Ch.SelectedTrace = spectrum;            // moved to a port with no instrument
            Trace.Port1 = Cm.UserState.Ports.First(p => p.Device == null);
            Assert.True(WaitFor(() => !mode.CanStart));
            vm.TriggerMode = Trigger.AllSingle;
            Assert.True(WaitFor(() => mode.CanStart));
        }

        [Fact]
        public void ContinuousSweep_RepeatsUntilStopped()
        {
            // Each of at least three whole sweeps must average between -15.8 and -14.6 dB, the
            // recording's return loss with its noise.
            Assert.All(Continuous(3), s => Assert.InRange(s.Average(), -15.8, -14.6));
        }

        [Fact]
        public void Dtf_ShowsTheFaultAtItsDistance()
        {
            var unit = Cm.AppState.DistanceUnit;
            Trace.Type = MeasurementType.DTF;
            // Ten metres of DTF range covers the 5 m fault with room to spare.
            Tr.DTFRange = Units.Convert(unit, 10, Unit.m);
            Sweep(MeasurementType.DTF);
            Assert.Equal(unit, Trace.OutputData.XUnit);
            // Points at or below 1 m are left out of the search for the largest value; the largest
            // remaining point must sit 4.9 to 5.1 m down.
            var peak = Trace.OutputData.Points.Where(p => p.Key > Units.Convert(unit, 1, Unit.m)).OrderByDescending(p => p.Value.Real).First();
            Assert.InRange(Units.Convert(Unit.m, peak.Key, unit), 4.9, 5.1);
        }

        [Fact]
        public void CableType_SetsTheVelocityFactorAndTheLossAtTheSweepsCentre_TheDtfUsesThem()
        {
            var unit = Cm.AppState.FrequencyUnit;
            Trace.Type = MeasurementType.DTF;
            Tr.DTFRange = Units.Convert(Cm.AppState.DistanceUnit, 10, Unit.m);
            // 800,000 to 1,000,000 kHz has a centre of 900,000 kHz, where the cable's loss is
            // read.
            Ch.StartFrequency = Units.Convert(unit, 800000, Unit.kHz);
            Ch.StopFrequency = Units.Convert(unit, 1000000, Unit.kHz);
            Trace.CableType = "LMR-400";        // as the traces dialog's cable list sets it
            // Picking LMR-400 must set velocity factor 0.85 and about 0.128 dB per metre.
            Assert.Equal(0.85, Trace.DTFVelocityFactor);
            Assert.InRange(Trace.DTFCableLoss_dB_per_m, 0.127, 0.129);     // 12.8 dB per 100 m at 900 MHz
            Trace.CableType = "RG-58";
            // The new centre is (800,000 + 2,000,000) / 2 = 1,400,000 kHz, which is why the
            // expected loss is RG-58's attenuation at 1400000.
            Ch.StopFrequency = Units.Convert(unit, 2000000, Unit.kHz);    // the cable stays chosen, its loss follows the centre
            Assert.Equal("RG-58", Trace.CableType);
            Assert.Equal(Mirotix.Platform.Configuration.CableSpecification.All.Single(c => c.Id == "RG-58").CalculateAttenuation(1400000), Trace.DTFCableLoss_dB_per_m, 9);
            Sweep(MeasurementType.DTF);
            // the fault 5.0 m down the recording's 0.82 cable reads 5.0 * 0.66 / 0.82 m down RG-58
            var peak = Trace.OutputData.Points.Where(p => p.Key > Units.Convert(Cm.AppState.DistanceUnit, 1, Unit.m)).OrderByDescending(p => p.Value.Real).First();
            // 5.0 × 0.66 / 0.82 ≈ 4.02 m, and the window is ±0.1 m around it.
            Assert.InRange(Units.Convert(Unit.m, peak.Key, Cm.AppState.DistanceUnit), 3.92, 4.12);
        }

        [Fact]
        public void CableLoss_IsHalfTheReturnLoss()
        {
            Sweep();
            double returnLoss = Ys.Average();
            Sweep(MeasurementType.CableLoss);
            // Dividing the averages shows the cable loss is half the return loss: an average of
            // -15 dB, for example, must give a cable loss between -6.75 and -8.25 dB.
            Assert.InRange(Ys.Average() / returnLoss, 0.45, 0.55);
        }

        [Fact]
        public void Spectrum_FillsInDbm()
        {
            Sweep(MeasurementType.Spectrum);
            Assert.Equal(Unit.dBm, Trace.OutputData.YUnit);
            Assert.Equal(Trace.NumPoints, Trace.OutputData.Points.Count);
            // from the channel's start to its stop, the recorded power at each swept frequency, within the replay's 10 % noise
            var recording = new Dictionary<double, double>();
            // Reads the simulated device's DUT.xml through the test host's Provider and maps each
            // sample's Frequency_kHz to the first of its Powers_dBm values.
            using (var s = Provider.GetStream(Path.Combine("Simulation", device.SerialNumber, "DUT.xml"), FileMode.Open, FileAccess.Read))
                foreach (var sample in XDocument.Load(s).Root.Elements("Sample"))
                    recording[(double)sample.Element("Frequency_kHz")] = (double)sample.Element("Powers_dBm").Elements().First();
            // Keys are rounded to whole kHz so they match the recording's frequencies after the
            // unit conversion.
            var power = Trace.OutputData.Points.ToDictionary(p => Math.Round(Units.Convert(Unit.kHz, p.Key, Trace.OutputData.XUnit)), p => p.Value.Real);
            Assert.Equal((Trace.Range_kHz.Start, Trace.Range_kHz.End), (power.Keys.Min(), power.Keys.Max()));
            // A swept frequency missing from the recording makes the indexer throw
            // KeyNotFoundException and fails the test; otherwise each value must be within 10% of
            // the recorded magnitude, plus 1e-9 for exact zeros.
            Assert.All(power, p => Assert.True(Math.Abs(p.Value - recording[p.Key]) <= 0.1 * Math.Abs(recording[p.Key]) + 1e-9));
        }

        [Fact]
        public void Marker_AddedByNextMarker_MovesToMaxAndMin()
        {
            Sweep();
            // With no markers, NextMarker adds one, selects it and places it on a trace point.
            vm.NextMarkerCommand.Execute(null);
            var m = Assert.Single(Tr.Markers);
            Assert.True(m.IsSelected);
            Assert.Contains(Trace.Points, p => p.X == m.Model.X && p.Y == m.Model.Y);
            var x = Ch.Model.Plot.GetAxisOrDefault(Trace.XAxis.ToString(), null);
            // Only points strictly inside the x axis's actual range, which the render in Sweep
            // computed, count as shown; more than 100 of them make the max and min checks
            // meaningful.
            var shown = Trace.Points.Where(p => p.X > x.ActualMinimum && p.X < x.ActualMaximum).ToList();
            Assert.True(shown.Count > 100);
            // Changing the marker type moves it to the largest or smallest y among the shown
            // points.
            m.Model.Type = MarkerType.Max;
            Assert.Equal(shown.Max(p => p.Y), m.Model.Y);
            m.Model.Type = MarkerType.Min;
            Assert.Equal(shown.Min(p => p.Y), m.Model.Y);
        }

        [Fact]
        public void Marker_StepsToTheNextPeak()
        {
            Sweep();
            Tr.AddMarker();
            var m = Tr.Markers[0].Model;
            // A LocalMax marker first sits on one of the trace's maxima.
            m.Type = MarkerType.LocalMax;
            double first = m.X;
            Assert.Contains(Trace.Maxima, p => p.X == first);
            // Each wheel step of +1.0 may or may not move the marker; the loop is capped at 400
            // steps so the test cannot hang, and it stops as soon as X changes.
            for (int i = 0; i < 400 && m.X == first; i++) vm.WheelCommand.Execute(1.0);
            Assert.True(m.X > first);
            // The new position must lie further right and be another maximum.
            Assert.Contains(Trace.Maxima, p => p.X == m.X);
        }

        [Fact]
        public void DeltaMarker_ReadsAgainstItsReference()
        {
            Sweep();
            var pts = Trace.Points;
            Tr.AddMarker(); Tr.AddMarker();
            // The reference marker sits on point 10 and the delta marker on point 150; once
            // linked, RelX and RelY must equal the differences between those two points to 9
            // decimals.
            Tr.Markers[0].Model.XValue = pts[10].X;
            var delta = Tr.Markers[1];
            delta.Model.XValue = pts[150].X;
            delta.Reference = Tr.Markers[0];
            Assert.Equal(pts[150].X - pts[10].X, delta.Model.RelX, 9);
            Assert.Equal(pts[150].Y - pts[10].Y, delta.Model.RelY, 9);
        }

        [Fact]
        public void NextMarker_CyclesAndWraps_RemoveClearsSelection()
        {
            Sweep();
            Tr.AddMarker(); Tr.AddMarker();
            // With the second marker selected, NextMarker wraps round to the first.
            Ch.SelectMarker(Tr.Markers[1]);
            vm.NextMarkerCommand.Execute(null);
            Assert.Same(Tr.Markers[0], Tr.SelectedMarker);
            // Removing the selected marker leaves nothing selected, disables the remove command
            // and keeps the other marker.
            Tr.RemoveMarkerCommand.Execute(null);
            Assert.Null(Tr.SelectedMarker);
            Assert.False(Tr.RemoveMarkerCommand.CanExecute(null));
            Assert.Single(Tr.Markers);
        }

        [Fact]
        public void Hold_KeepsTheMaximumOrMinimumOverSweeps()
        {
            vm.ToggleTraceHoldEnabledCommand.Execute(null);
            Assert.True(Trace.HoldEnabled);
            // sign turns both checks into "greater or equal": with Max, each sweep's value at
            // every point is at least the one before; with Min, it is at most the one before.
            foreach (var (function, sign) in new[] { (TraceHoldFunction.Max, 1), (TraceHoldFunction.Min, -1) })
            {
                Trace.HoldFunction = function;
                // Continuous can return more than five sweeps, so the loop runs over h.Length.
                var h = Continuous(5);
                for (int i = 1; i < h.Length; i++)
                    Assert.All(h[i].Zip(h[i - 1], (a, b) => sign * (a - b)), d => Assert.True(d >= 0));
                // At least one point must have moved in the hold's direction between the first and
                // last sweep, so the hold was not frozen.
                Assert.Contains(h[0].Zip(h[h.Length - 1], (a, b) => sign * (b - a)), d => d > 0);
            }
        }

        [Fact]
        public void Memory_KeepsACopy_UnchangedByTheNextSweep()
        {
            Sweep();
            vm.ToggleMemoryEnabledCommand.Execute(null);
            var copy = Trace.MemoryData.Points.Values.Select(v => v.Real).ToArray();
            // The memory starts equal to the live data; after the next sweep the memory is
            // unchanged while the sweeper's noise makes the live values differ.
            Assert.Equal(Ys, copy);
            Sweep();
            Assert.Equal(copy, Trace.MemoryData.Points.Values.Select(v => v.Real));
            Assert.NotEqual(copy, Ys);
            // A memory taken for a different measurement type is dropped when the type changes.
            Trace.Type = MeasurementType.DTF;       // a memory of another type is dropped
            Assert.False(Trace.MemoryEnabled);
        }

        [Fact]
        public void TransmissionOrTraceMath_IsFeatureLockedAtNone_AndCannotStart()
        {
            // At Subscription.None, Transmission is locked: the mode reports FeatureLocked and
            // cannot start.
            Assert.Equal(Subscription.None, AppResources.FeatureManager.ActiveSubscription);
            Trace.Type = MeasurementType.Transmission;
            Assert.True(Tr.IsConfigurationFeatureLocked);
            Assert.Equal(ModeViewModel.ConfigurationState.FeatureLocked, vm.ModeConfigurationState);
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
            // Sweep sets the type back to ReturnLoss, and the sweep fills the data the memory is
            // taken from.
            Sweep(MeasurementType.ReturnLoss);
            vm.ToggleMemoryEnabledCommand.Execute(null);
            // Subtracting the memory from the trace is locked as well, until the trace math is
            // cleared.
            Trace.TraceMath = Trace.TraceMathOptions.First(o => o.IsMemoryMath && o.Operation == TraceMathOperation.Subtract);
            Assert.True(Tr.IsConfigurationFeatureLocked);
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
            Trace.ClearTraceMath();
            Assert.False(Tr.IsConfigurationFeatureLocked);
        }

        [Fact]
        public void Limit_InVswr_IsRecordedInTheTraceFormat()
        {
            var page = AppResources.LimitsViewModel;
            page.AddCommand.Execute(null);
            var limit = page.SelectedLimit;
            try
            {
                Trace.Type = MeasurementType.ReturnLoss;
                Trace.Format = Unit.dB;
                limit.Model.YUnit = Unit.VSWR;
                // VSWR 1.5 gives a reflection of (1.5 − 1) / (1.5 + 1) = 0.2, and 20·log10(0.2) ≈
                // -13.98 dB, the value the report must hold in the trace's dB format.
                limit.Y1 = 1.5;     // a reflection of 0.2: -13.98 dB
                // The limit must be offered to the trace exactly once; it is selected and applied.
                Assert.Single(Tr.LimitsConfigurationVM.Limits, l => l.Model == limit.Model).IsSelected = true;
                Tr.LimitsConfigurationVM.ApplyCommand.Execute(null);
                Sweep(MeasurementType.ReturnLoss);
                // The report is cleared first, so the bundle holds only this recording's test.
                AppResources.ReportModel.Clear();
                vm.RecordCommand.Execute(null);
                var bundle = AppResources.ReportModel.Bundle;
                var test = (Mirotix.Shared.Report.Version2.Test)bundle.Report.Items.Single();
                Assert.Equal(-13.98, bundle.FindState(test.StateId).Limits.Single().Reference.Value, 2);
            }
            finally
            {
                // The limit lives on the shared Limits page, so it is removed even when an assert
                // fails.
                page.SelectedLimit = limit;
                page.RemoveCommand.Execute(null);
            }
        }

        [Fact]
        public void Limit_DefinedAndApplied_ReportsPassAndFail_BeepsOnlyWhenSet()
        {
            var page = AppResources.LimitsViewModel;
            page.AddCommand.Execute(null);
            var limit = page.SelectedLimit;
            try
            {
                Trace.Type = MeasurementType.DTF;   // a return-loss limit is offered to return-loss traces only
                Assert.DoesNotContain(Tr.LimitsConfigurationVM.Limits, l => l.Model == limit.Model);
                Trace.Type = MeasurementType.ReturnLoss;
                limit.Y1 = -10;                     // the return loss (~ -15 dB) stays below it
                Assert.Single(Tr.LimitsConfigurationVM.Limits, l => l.Model == limit.Model).IsSelected = true;
                Tr.LimitsConfigurationVM.ApplyCommand.Execute(null);
                Cm.AppState.BeepOnFail = true;
                // Audio.Played records the sounds played; counting them now lets the test pick out
                // only the sounds this test causes.
                int played = Audio.Played.Length;
                Sweep(MeasurementType.ReturnLoss);
                Assert.True(Trace.IsLimitsPassing);
                // Lowering the limit to -20 under the ~-15 dB data fails the trace at once,
                // without a new sweep, and plays the fail sound exactly once.
                limit.Y1 = -20;
                Assert.False(Trace.IsLimitsPassing);
                Assert.Equal(new[] { TraceViewModel.LimitFailSound }, Audio.Played.Skip(played));
                Cm.AppState.BeepOnFail = false;
                // With BeepOnFail off, passing and failing again plays nothing more.
                limit.Y1 = -10;
                limit.Y1 = -20;
                Assert.False(Trace.IsLimitsPassing);
                Assert.Equal(played + 1, Audio.Played.Length);
            }
            finally
            {
                // BeepOnFail is app state shared across tests, so it is turned back off whatever
                // happens.
                Cm.AppState.BeepOnFail = false;
                page.SelectedLimit = limit;
                page.RemoveCommand.Execute(null);
            }
        }

        [Fact]
        public void SaveTrace_ToCsv_LoadsBackAsSideLoadedData()
        {
            Sweep();
            var saved = Trace.DisplayData.Points.ToList();
            // The popup stub answers the file chooser with this path; the answer is cleared in
            // finally so other tests do not reuse it.
            Popupper.ChooseFileAnswer = Path.Combine(Home, "trace.csv");
            try
            {
                Tr.SaveTraceCommand.Execute(null);
                Assert.True(File.Exists(Popupper.ChooseFileAnswer));
                // Switching to DTF before loading shows that the load brings back the ReturnLoss
                // type stored in the file.
                Trace.Type = MeasurementType.DTF;
                Tr.LoadTraceCommand.Execute(null);
            }
            finally { Popupper.ChooseFileAnswer = null; }
            Assert.True(Trace.DataIsSideLoaded);
            Assert.Equal(MeasurementType.ReturnLoss, Trace.Type);
            Func<double, double, bool> near = (a, b) => Math.Abs(a - b) < 1e-6;
            // Frequencies and values must come back within 1e-6 of the saved display data, with
            // the same number of points.
            Assert.Equal(saved.Select(p => p.Key), Trace.OutputData.Points.Keys, near);
            Assert.Equal(saved.Select(p => p.Value.Real), Ys, near);
            Assert.Equal(saved.Count, Trace.Points.Count);
        }

        [Fact]
        public void LoadTrace_OfAFileWithoutATrace_IsReported_TraceKept()
        {
            Sweep();
            var live = Trace.OutputData;
            Popupper.ChooseFileAnswer = Path.Combine(Home, "not-a-trace.csv");
            // A CSV with no trace in it, to make the load fail.
            File.WriteAllText(Popupper.ChooseFileAnswer, "not,a,trace\n");
            var added = new List<Notification>();
            EventHandler<EventArgs<Notification>> onAdded = (s, e) => added.Add(e.Value);
            AppResources.NotificationManager.NotificationAdded += onAdded;
            try { Tr.LoadTraceCommand.Execute(null); }
            finally { Popupper.ChooseFileAnswer = null; AppResources.NotificationManager.NotificationAdded -= onAdded; }
            // The failed load must raise exactly one error notification and leave the same live
            // data in place, not side-loaded data.
            Assert.Equal(NotificationType.Error, Assert.Single(added).Type);
            Assert.False(Trace.DataIsSideLoaded);
            Assert.Same(live, Trace.OutputData);
        }

        [Fact]
        public void AutoScale_FitsTheData_ResetScaleRestoresTheRange()
        {
            Sweep();
            var plot = Ch.Model.Plot;
            var y = plot.GetAxisOrDefault(Trace.YAxisKey, null);
            var x = plot.GetAxisOrDefault(Trace.XAxis.ToString(), null);
            vm.AutoScaleCommand.Execute(null);
            // Actual axis ranges are computed only when the plot renders, so it renders after each
            // scale command.
            Render(plot);
            double span = y.DataMaximum - y.DataMinimum;
            // Autoscale keeps the data in view with a margin of at most one data span on each side
            // of y, and fits x to the data exactly.
            Assert.InRange(y.ActualMinimum, y.DataMinimum - span, y.DataMinimum);
            Assert.InRange(y.ActualMaximum, y.DataMaximum, y.DataMaximum + span);
            Assert.Equal(x.DataMinimum, x.ActualMinimum, 6);
            Assert.Equal(x.DataMaximum, x.ActualMaximum, 6);
            vm.ResetScaleCommand.Execute(null);
            Render(plot);
            // Resetting the scale brings the y axis back to its configured Minimum and Maximum.
            Assert.Equal((y.Minimum, y.Maximum), (y.ActualMinimum, y.ActualMaximum));
        }
    }
}
