using System;
using System.IO;
using System.Linq;
using System.Threading;
using Gardezo.IVACore;
using Mirotix.Platform;
using Mirotix.Platform.Units;
using OxyPlot;
using Xunit;
using static IVAApp.Tests.TestHost;
using MarkerType = Mirotix.Platform.Plots.MarkerType;

namespace IVAApp.Tests.App
{
    /// <summary>
    /// The measurement jobs through the view models: each test connects the simulated cable (5 m into a 0.2 reflection)
    /// as the Devices page does, adds a mode from the AddMode page, and removes and disconnects both when done.
    /// </summary>
    public class MeasurementTests : IDisposable
    {
        const string Cable = "SM0000000001";
        static ConfigurationManager Cm => AppResources.ConfigurationManager;
        static NavigationViewModel Nav => AppResources.NavigationViewModel;
        readonly ModeModel mode;
        readonly ModeViewModel vm;
        ChannelViewModel Ch => vm.SelectedChannel;
        TraceViewModel Tr => Ch.SelectedTrace;
        TraceModel Trace => Tr.Model;
        double[] Ys => Trace.OutputData.Points.Values.Select(v => v.Real).ToArray();

        public MeasurementTests()
        {
            Start();
            Assert.True(WaitFor(() => AppResources.DevicesViewModel.Devices.Any(d => d.SerialNumber == Cable)));
            var dvm = AppResources.DevicesViewModel.Devices.First(d => d.SerialNumber == Cable);
            dvm.ToggleConnectionCommand.Execute(null);
            Assert.True(WaitFor(() => dvm.IsConnected && dvm.Port != null));
            dvm.Port = "Port 1";    // the port a new mode's traces measure on
            Nav.SelectedPage = Nav.PageShortcuts.First(p => p.PageType == NavigationViewModel.PageType.AddMode);
            mode = Nav.SelectedPage.Mode;
            vm = new ModeViewModel(mode);
        }

        public void Dispose()
        {
            if (vm.TriggerStateIsRunning) vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning));
            vm.Dispose();
            if (Cm.UserState.Modes.Contains(mode)) Cm.UserState.RemoveMode(mode);
            Nav.SelectedPage = Nav.PageShortcuts.First(p => p.PageType == NavigationViewModel.PageType.Devices);
            AppResources.DeviceManager.DisconnectAll();
            Assert.True(WaitFor(() => AppResources.DeviceManager.Devices.Values.All(d => d.State == DeviceState.Disconnected)));
        }

        /// <summary>What a plot view does on screen: update the axes from the series and draw.</summary>
        static void Render(PlotModel plot) { lock (plot.SyncRoot) SvgExporter.ExportToString(plot, 800, 500, false); }

        void Sweep(MeasurementType? type = null)
        {
            if (type != null) Trace.Type = type.Value;
            vm.TriggerMode = Trigger.AllSingle;
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null), 5000));
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning && Trace.OutputData != null, 60000));
            Render(Ch.Model.Plot);
        }

        /// <summary>Runs continuously and returns the y values of each complete sweep, count sweeps.</summary>
        double[][] Continuous(int count)
        {
            var sweeps = new System.Collections.Generic.List<double[]>();
            System.ComponentModel.PropertyChangedEventHandler capture = (s, e) =>
            {
                var d = Trace.OutputData;
                if (e.PropertyName == TraceModel.OutputDataPropertyName && d != null && d.EndOfSweep && d.Points.Count == Trace.NumPoints)
                    lock (sweeps) sweeps.Add(d.Points.Values.Select(v => v.Real).ToArray());
            };
            Trace.PropertyChanged += capture;
            vm.TriggerMode = Trigger.AllContinuous;
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null), 5000));
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => { lock (sweeps) return sweeps.Count >= count; }, 60000));
            vm.ToggleTriggerStateCommand.Execute(null);
            Assert.True(WaitFor(() => !vm.TriggerStateIsRunning));
            Trace.PropertyChanged -= capture;
            lock (sweeps) return sweeps.ToArray();
        }

        // ---- modes and channels

        [Fact]
        public void Mode_AddedFromAddModePage_RenamedAndRemoved()
        {
            Assert.Contains(mode, Cm.UserState.Modes);
            Assert.Same(mode, Nav.SelectedPage.Mode);
            Assert.Equal(MeasurementType.ReturnLoss, Assert.Single(Assert.Single(mode.Channels).Traces).Type);
            vm.ModeRenameRequest += (s, e) => e.Execute("Cable A");
            vm.ModeRenameCommand.Execute(null);
            Assert.Equal("Cable A", mode.Name);
            Nav.SelectedPage.RemoveModeCommand.Execute(null);
            Assert.DoesNotContain(mode, Cm.UserState.Modes);
            Assert.DoesNotContain(Nav.PageShortcuts, p => p.Mode == mode);
        }

        [Fact]
        public void Channel_RefusesStartAboveStop_AcceptsGoodRange()
        {
            var unit = Cm.AppState.FrequencyUnit;
            var before = Ch.Model.Range_kHz;
            Ch.StartFrequency = Ch.StopFrequency + 1;
            Assert.False(Ch.StartFrequencyValidator.IsValid);
            Assert.Equal(ModeViewModel.ConfigurationState.Invalid, vm.ModeConfigurationState);
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
            Assert.Equal(before, Ch.Model.Range_kHz);
            Ch.StartFrequency = Units.Convert(unit, 1000000, Unit.kHz);
            Ch.StopFrequency = Units.Convert(unit, 2000000, Unit.kHz);
            Assert.True(Ch.IsConfigurationValid);
            Assert.Equal((1000000.0, 2000000.0), (Trace.Range_kHz.Start, Trace.Range_kHz.End));
            Assert.True(WaitFor(() => vm.ToggleTriggerStateCommand.CanExecute(null)));
        }

        [Fact]
        public void Mode_CannotStart_WithoutItsDevice()
        {
            Assert.True(WaitFor(() => mode.CanStart));
            AppResources.DeviceManager.DisconnectAll();
            Assert.True(WaitFor(() => !mode.CanStart));
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
        }

        // ---- sweeps

        [Fact]
        public void SingleSweep_ReturnLoss_FillsWithTheRecording()
        {
            Sweep();
            Assert.Equal(Trace.NumPoints, Trace.OutputData.Points.Count);
            Assert.InRange(Ys.Min(), -17, -13);
            Assert.InRange(Ys.Max(), -17, -13);
            Assert.Equal(Trace.NumPoints, Trace.Points.Count);
            Assert.Null(Tr.Progress);
        }

        [Fact]
        public void ContinuousSweep_RepeatsUntilStopped()
        {
            var sweeps = Continuous(3);
            Assert.True(sweeps.Length >= 3);
            Assert.All(sweeps, s => Assert.InRange(s.Average(), -17, -13));
        }

        [Fact]
        public void Dtf_ShowsTheFaultAtItsDistance()
        {
            Sweep(MeasurementType.DTF);
            var unit = Cm.AppState.DistanceUnit;
            var peak = Trace.OutputData.Points.Where(p => p.Key > Units.Convert(unit, 1, Unit.m)).OrderByDescending(p => p.Value.Real).First();
            Assert.InRange(Units.Convert(Unit.m, peak.Key, unit), 4.7, 5.3);
        }

        [Fact]
        public void CableLoss_IsHalfTheReturnLoss()
        {
            Sweep();
            double returnLoss = Ys.Average();
            Sweep(MeasurementType.CableLoss);
            Assert.InRange(Ys.Average() / returnLoss, 0.4, 0.6);
        }

        [Fact]
        public void Spectrum_FillsInDbm()
        {
            Sweep(MeasurementType.Spectrum);
            Assert.Equal(Unit.dBm, Trace.OutputData.YUnit);
            Assert.Equal(Trace.NumPoints, Trace.OutputData.Points.Count);
        }

        [Fact]
        public void Transmission_IsFeatureLockedAtNone_AndCannotStart()
        {
            Assert.Equal(Subscription.None, AppResources.FeatureManager.ActiveSubscription);
            Trace.Type = MeasurementType.Transmission;
            Assert.True(Tr.IsConfigurationFeatureLocked);
            Assert.Equal(ModeViewModel.ConfigurationState.FeatureLocked, vm.ModeConfigurationState);
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
        }

        // ---- markers

        [Fact]
        public void Marker_AddedByNextMarker_MovesToMaxAndMin()
        {
            Sweep();
            vm.NextMarkerCommand.Execute(null);
            var m = Assert.Single(Tr.Markers);
            Assert.True(m.IsSelected);
            Assert.Contains(Trace.Points, p => p.X == m.Model.X && p.Y == m.Model.Y);
            m.Model.Type = MarkerType.Max;
            Assert.Equal(Trace.Points.Max(p => p.Y), m.Model.Y);
            m.Model.Type = MarkerType.Min;
            Assert.Equal(Trace.Points.Min(p => p.Y), m.Model.Y);
        }

        [Fact]
        public void Marker_StepsToTheNextPeak()
        {
            Sweep();
            Tr.AddMarker();
            var m = Tr.Markers[0].Model;
            m.Type = MarkerType.LocalMax;
            double first = m.X;
            Assert.Contains(Trace.Maxima, p => p.X == first);
            for (int i = 0; i < 400 && m.X == first; i++) vm.WheelCommand.Execute(1.0);
            Assert.True(m.X > first);
            Assert.Contains(Trace.Maxima, p => p.X == m.X);
        }

        [Fact]
        public void DeltaMarker_ReadsAgainstItsReference()
        {
            Sweep();
            var pts = Trace.Points;
            Tr.AddMarker();
            Tr.AddMarker();
            var (reference, delta) = (Tr.Markers[0], Tr.Markers[1]);
            reference.Model.XValue = pts[10].X;
            delta.Model.XValue = pts[150].X;
            delta.Reference = reference;
            Assert.Equal(pts[150].X - pts[10].X, delta.Model.RelX, 9);
            Assert.Equal(pts[150].Y - pts[10].Y, delta.Model.RelY, 9);
        }

        [Fact]
        public void NextMarker_CyclesAndWraps_RemoveClearsSelection()
        {
            Sweep();
            Tr.AddMarker();
            Tr.AddMarker();
            Ch.SelectMarker(Tr.Markers[1]);
            vm.NextMarkerCommand.Execute(null);
            Assert.True(Tr.Markers[0].IsSelected);
            Assert.Same(Tr.Markers[0], Tr.SelectedMarker);
            Tr.RemoveMarkerCommand.Execute(null);
            Assert.Null(Tr.SelectedMarker);
            Assert.False(Tr.RemoveMarkerCommand.CanExecute(null));
            Assert.Single(Tr.Markers);
        }

        // ---- hold, memory, math

        [Theory]
        [InlineData(TraceHoldFunction.Max, 1)]
        [InlineData(TraceHoldFunction.Min, -1)]
        public void Hold_KeepsTheExtremeOverSweeps(TraceHoldFunction function, int sign)
        {
            Trace.HoldFunction = function;
            vm.ToggleTraceHoldEnabledCommand.Execute(null);
            Assert.True(Trace.HoldEnabled);
            var h = Continuous(5);
            for (int i = 1; i < h.Length; i++)
                Assert.All(h[i].Zip(h[i - 1], (a, b) => sign * (a - b)), d => Assert.True(d >= 0));
            Assert.Contains(h[0].Zip(h[h.Length - 1], (a, b) => sign * (b - a)), d => d > 0);
        }

        [Fact]
        public void Memory_KeepsACopy_UnchangedByTheNextSweep()
        {
            Sweep();
            vm.ToggleMemoryEnabledCommand.Execute(null);
            var copy = Trace.MemoryData.Points.Values.Select(v => v.Real).ToArray();
            Assert.Equal(Ys, copy);
            Sweep();
            Assert.Equal(copy, Trace.MemoryData.Points.Values.Select(v => v.Real));
            Assert.NotEqual(copy, Ys);
            Trace.Type = MeasurementType.DTF;       // memory of another type is dropped
            Assert.False(Trace.MemoryEnabled);
        }

        [Fact]
        public void TraceMath_IsLockedAtNone_AndCannotStart()
        {
            Sweep();
            vm.ToggleMemoryEnabledCommand.Execute(null);
            Trace.TraceMath = Trace.TraceMathOptions.First(o => o.IsMemoryMath && o.Operation == TraceMathOperation.Subtract);
            Assert.True(Tr.IsConfigurationFeatureLocked);
            Assert.False(vm.ToggleTriggerStateCommand.CanExecute(null));
            Trace.ClearTraceMath();
            Assert.False(Tr.IsConfigurationFeatureLocked);
        }

        // ---- limits

        [Fact]
        public void Limit_DefinedAndApplied_ReportsPassAndFail_BeepsOnlyWhenSet()
        {
            var page = AppResources.LimitsViewModel;
            page.AddCommand.Execute(null);
            var limit = page.SelectedLimit;
            try
            {
                limit.Y1 = -10;     // the return loss (~ -15 dB) stays below: passes
                var offered = Assert.Single(Tr.LimitsConfigurationVM.Limits, l => l.Model == limit.Model);
                offered.IsSelected = true;
                Tr.LimitsConfigurationVM.ApplyCommand.Execute(null);
                Cm.AppState.BeepOnFail = true;
                int played = Audio.Played.Length;
                Sweep();
                Assert.True(Trace.IsLimitsPassing);
                limit.Y1 = -20;
                Assert.False(Trace.IsLimitsPassing);
                Assert.Equal(new[] { TraceViewModel.LimitFailSound }, Audio.Played.Skip(played));
                Cm.AppState.BeepOnFail = false;
                limit.Y1 = -10;
                limit.Y1 = -20;
                Assert.False(Trace.IsLimitsPassing);
                Assert.Equal(played + 1, Audio.Played.Length);
                Trace.Type = MeasurementType.DTF;   // a return-loss limit is not offered to other types
                Assert.DoesNotContain(Tr.LimitsConfigurationVM.Limits, l => l.Model == limit.Model && !l.IsSelected);
            }
            finally
            {
                Cm.AppState.BeepOnFail = false;
                page.SelectedLimit = limit;
                page.RemoveCommand.Execute(null);
            }
        }

        // ---- saved traces

        [Fact]
        public void SaveTrace_ToCsv_LoadsBackAsSideLoadedData()
        {
            Sweep();
            var saved = Trace.DisplayData.Points.ToList();
            var file = Path.Combine(Home, "trace.csv");
            Popupper.ChooseFileAnswer = file;
            try
            {
                Tr.SaveTraceCommand.Execute(null);
                Assert.True(File.Exists(file));
                Trace.Type = MeasurementType.DTF;
                Tr.LoadTraceCommand.Execute(null);
            }
            finally { Popupper.ChooseFileAnswer = null; }
            Assert.True(Trace.DataIsSideLoaded);
            Assert.Equal(MeasurementType.ReturnLoss, Trace.Type);
            Assert.Equal(saved.Select(p => p.Key), Trace.OutputData.Points.Keys, new Tolerance());
            Assert.Equal(saved.Select(p => p.Value.Real), Ys, new Tolerance());
            Assert.Equal(saved.Count, Trace.Points.Count);
        }

        [Fact]
        public void LoadTrace_OfAFileWithoutATrace_IsReported_TraceKept()
        {
            Sweep();
            var live = Trace.OutputData;
            var file = Path.Combine(Home, "not-a-trace.csv");
            File.WriteAllText(file, "not,a,trace\n");
            var errors = new System.Collections.Generic.List<Notifications.Notification>();
            EventHandler<Mirotix.Platform.EventArgs<Notifications.Notification>> onAdded = (s, e) => errors.Add(e.Value);
            AppResources.NotificationManager.NotificationAdded += onAdded;
            Popupper.ChooseFileAnswer = file;
            try { Tr.LoadTraceCommand.Execute(null); }
            finally { Popupper.ChooseFileAnswer = null; AppResources.NotificationManager.NotificationAdded -= onAdded; }
            Assert.Equal(Notifications.NotificationType.Error, Assert.Single(errors).Type);
            Assert.False(Trace.DataIsSideLoaded);
            Assert.Same(live, Trace.OutputData);
        }

        sealed class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
            public int GetHashCode(double d) => 0;
        }

        // ---- scale

        [Fact]
        public void AutoScale_FitsTheData_ResetScaleRestoresTheRange()
        {
            Sweep();
            var plot = Ch.Model.Plot;
            var y = plot.GetAxisOrDefault(Trace.YAxisKey, null);
            var x = plot.GetAxisOrDefault(Trace.XAxis.ToString(), null);
            vm.AutoScaleCommand.Execute(null);
            Render(plot);
            double span = y.DataMaximum - y.DataMinimum;
            Assert.InRange(y.ActualMinimum, y.DataMinimum - span, y.DataMinimum);
            Assert.InRange(y.ActualMaximum, y.DataMaximum, y.DataMaximum + span);
            Assert.Equal(x.DataMinimum, x.ActualMinimum, 6);
            Assert.Equal(x.DataMaximum, x.ActualMaximum, 6);
            vm.ResetScaleCommand.Execute(null);
            Render(plot);
            Assert.Equal((y.Minimum, y.Maximum), (y.ActualMinimum, y.ActualMaximum));
        }
    }
}
