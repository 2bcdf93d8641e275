using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Gardezo.IVACommon;
using Gardezo.IVACore;
using Gardezo.Maths.SpectralAnalysis;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.Plots;
using Mirotix.Platform.ProtoMan;
using Mirotix.Platform.Resources;
using Xunit;
using Range = Mirotix.Platform.Range;

namespace IVAApp.Tests.Instrument
{
    /// <summary>
    /// The program's start (TestHost), whose discovery over the embedded recordings every test of
    /// the static IVAManager shares.
    /// </summary>
    public class SimulationFixture : IDisposable
    {
        // SM0000000001: 5.0 m cable into Gamma 0.2 (RL 13.98 + sqrt(f/GHz) dB); SM0000000002: 0.3 m into Gamma 0.1.
        public const string Cable = "SM0000000001", Jumper = "SM0000000002";
        public readonly IResourceProvider Provider = TestHost.Provider;
        public string CalPath => IVAResources.CALIBRATION_PATH;

        public SimulationFixture()
        {
            TestHost.Start();
            Assert.True(TestHost.WaitFor(() => IVAManager.Devices.Count() >= 2));
        }

        public AbstractIVA Connect(string id)
        {
            var iva = IVAManager.Devices.Single(d => d.Identifier == id);
            iva.Connect();
            return iva;
        }

        public void Replay(AbstractIVA iva, string recording)
        {
            Assert.True(((SimulatedSweeper)iva.Sweeper).Load(Provider, Path.Combine("Simulation", iva.Identifier, recording + ".xml")));
        }

        public void Dispose()
        {
            foreach (var iva in IVAManager.Devices)
                iva.Disconnect();
        }
    }

    [CollectionDefinition("Instrument")]
    public class InstrumentCollection : ICollectionFixture<SimulationFixture> { }

    [Collection("Instrument")]
    public class SimulatedInstrumentTests
    {
        private readonly SimulationFixture m_fx;
        public SimulatedInstrumentTests(SimulationFixture fx) { m_fx = fx; }

        internal static double ReturnLoss(ComplexNumber g) => -20 * Math.Log10(ComplexMath.Mag(g));

        internal static async Task<SortedList<double, ComplexNumber>> SweepAsync(AbstractIVA iva, int numPoints, bool calibrated = false)
        {
            var all = new SortedList<double, ComplexNumber>();
            iva.Reflectometer.SetupMeasurementSweep(false, iva.Configuration.InputFrequencyBand_kHz, numPoints);
            await iva.Reflectometer.Sweep(CancellationToken.None).Do(r =>
            {
                foreach (var p in calibrated ? r.CalibratedResults : r.Results) all.Add(p.Key, p.Value);
            }).LastOrDefaultAsync();
            return all;
        }

        [Fact]
        public void DiscoveryListsEachInstrumentWhichConnectsAndDisconnects()
        {
            Assert.Equal(new[] { SimulationFixture.Cable, SimulationFixture.Jumper }, IVAManager.Devices.Select(d => d.Identifier).OrderBy(i => i));
            var iva = IVAManager.Devices.Single(d => d.Identifier == SimulationFixture.Jumper);
            iva.Disconnect();
            var seen = new List<IVAState>();
            IVAManager.IVAStateChangedHandler onState = (d, from, to) => { if (d == iva) seen.Add(to); };
            IVAManager.StateChanged += onState;
            iva.Connect();
            Assert.Equal(new[] { IVAState.Connecting, IVAState.DownloadingCalibration, IVAState.Connected }, seen);
            Assert.Equal(2750000, iva.Configuration.InputFrequencyBand_kHz.End);
            iva.Disconnect();
            IVAManager.StateChanged -= onState;
            Assert.Equal(IVAState.Disconnected, seen.Last());
        }

        [Fact]
        public async Task ReflectometerSweepGivesReturnLossAndFaultDistance()
        {
            var iva = m_fx.Connect(SimulationFixture.Cable);
            var sweep = await SweepAsync(iva, 201);
            Assert.Equal(201, sweep.Count);
            var errors = sweep.Select(p => ReturnLoss(p.Value) - (13.98 + Math.Sqrt(p.Key / 1e6))).ToList();
            Assert.InRange(errors.Average(), -0.3, 0.3);
            Assert.InRange(errors.Max(Math.Abs), 0, 2.0);

            var dtf = new PeriodogramEstimator(DataType.RETURN_LOSS, 0.82).GetRangeProfile(sweep.Keys, sweep.Values, 10);
            Assert.Equal(5.0, dtf.DistanceToFault_m, 0.1);
        }

        [Fact]
        public async Task SpectrometerSweepGivesPowerOverTheRange()
        {
            var iva = m_fx.Connect(SimulationFixture.Cable);
            var recording = new SortedList<double, double>();
            using (var s = m_fx.Provider.GetStream(Path.Combine("Simulation", iva.Identifier, "DUT.xml"), FileMode.Open, FileAccess.Read))
                foreach (var sample in XDocument.Load(s).Root.Elements("Sample"))
                    recording[(double)sample.Element("Frequency_kHz")] = (double)sample.Element("Powers_dBm").Elements().First();

            var range = iva.Configuration.InputFrequencyBand_kHz;
            iva.Spectrometer.SetupMeasurementSweep(false, range, 301, false, null);
            var power = new SortedList<double, double>();
            await iva.Spectrometer.Sweep(CancellationToken.None).Do(r => { foreach (var p in r.Results) power.Add(p.Key, p.Value); }).LastOrDefaultAsync();

            Assert.Equal(301, power.Count);
            Assert.Equal(range.Start, power.Keys.First());
            Assert.Equal(range.End, power.Keys.Last());
            // the recorded power at each swept frequency, within the replay's 10 % noise
            Assert.All(power, p => Assert.True(Math.Abs(p.Value - recording[p.Key]) <= 0.1 * Math.Abs(recording[p.Key]) + 1e-9));
        }

        [Fact]
        public async Task OSLCalibrationSweepsTheStandardsAndWritesItsFile()
        {
            var iva = m_fx.Connect(SimulationFixture.Jumper);
            var kit = new MeasuredCalKit<OSLStandard>();
            kit.Read(m_fx.Provider, Path.Combine("CalKits", "FivePort", "Simulation"));
            var calibrator = new OSLCalibrator(iva);
            try
            {
                foreach (OSLStandard standard in Enum.GetValues(typeof(OSLStandard)))
                {
                    m_fx.Replay(iva, standard.ToString());
                    calibrator.SetupCalibrationSweep(standard);
                    await calibrator.Sweep(CancellationToken.None).LastOrDefaultAsync();
                }
                await calibrator.ProcessSweeps(kit, CancellationToken.None).LastOrDefaultAsync();
                iva.Calibration.ReferencePlane.Validate(DateTime.UtcNow, iva.Info.ControlBoardTemp_C.Value);
                Assert.Equal(CalStatus.Calibrated, iva.Calibration.ReferencePlane.Status);

                var read = new ReferencePlaneData();
                read.Read(Path.Combine(m_fx.CalPath, iva.Identifier + ".osl"));
                read.Validate(DateTime.UtcNow, read.Temperature);
                Assert.Equal(CalStatus.Calibrated, read.Status);

                // the kit's own standards were swept, so the correction is near identity: the DUT
                // through the file's correction still shows its 20 dB return loss
                m_fx.Replay(iva, "DUT");
                var raw = await SweepAsync(iva, 51);
                Assert.InRange(raw.Average(p => ReturnLoss(read.GetReflectionCoefficient(p.Key, p.Value, LOInjectionSide.Low))), 19.7, 20.3);
                Assert.Equal(51, (await SweepAsync(iva, 51, true)).Count);
            }
            finally
            {
                m_fx.Replay(iva, "DUT");
                calibrator.ClearCal();
            }
        }

        [Fact]
        public async Task TransmissionIsNormalisedCalibratedAndSwept()
        {
            var tx = m_fx.Connect(SimulationFixture.Cable);
            var rx = m_fx.Connect(SimulationFixture.Jumper);
            try
            {
                await AbstractTransometer.SyncAsync(new List<AbstractIVA> { tx, rx }, CancellationToken.None, 1);
                var calibrator = new TransometerCalibrator { IVA0 = tx, IVA1 = rx };
                Exception error = null;
                calibrator.Error += (s, e) => error = e.Exception;
                await calibrator.CalibrateAsync(CancellationToken.None);
                Assert.Null(error);
                Assert.True(tx.Calibration.Transometer.GetOrAddReceiver(rx.Identifier).IsValid);
                Assert.True(rx.Calibration.Transometer.GetOrAddReceiver(tx.Identifier).IsValid);
                var written = new TransometerData();
                written.Read(TransometerCalibrator.GetFileName(tx));
                Assert.Equal(tx.Calibration.Transometer.GetOrAddReceiver(rx.Identifier).Points, written.GetOrAddReceiver(rx.Identifier).Points);

                // normalised against the same path, the sweep reads about 0 dB over the range
                tx.Transometer.SetupMeasurementSweep(false, tx.Configuration.Transometer.CalRange_kHz, new List<AbstractIVA> { rx }, 15, 101);
                var loss = new SortedList<double, double>();
                await tx.Transometer.Sweep(CancellationToken.None).Do(r => { foreach (var p in r.CalibratedResults) loss.Add(p.Key, p.Value); }).DefaultIfEmpty();
                Assert.Equal(101, loss.Count);
                Assert.InRange(loss.Values.Average(), -0.1, 0.1);
                Assert.All(loss.Values, v => Assert.InRange(v, -0.5, 0.5));
            }
            finally
            {
                await AbstractTransometer.SetDriftCompensation(false);
            }
        }

        [Fact]
        public async Task FilterAlignmentRunsItsSweepsAndGivesAnOffset()
        {
            var tx = m_fx.Connect(SimulationFixture.Cable);
            var rx = m_fx.Connect(SimulationFixture.Jumper);
            var progress = await new FilterAlignment(tx, rx).Start(tx.Configuration.Reflectometer.ADC, null, CancellationToken.None).ToList();
            Assert.Equal(Enumerable.Range(1, 10).Select(i => i * 10.0), progress.Select(p => Math.Round(p.Percentage, 6)).Distinct());
            var last = progress.Last();
            Assert.InRange(last.Offset, last.MinOffset, last.MaxOffset);
            Assert.Equal((float)Math.Round(last.Offset, 2) + rx.Receiver.IFFilterOffset_kHz, tx.Calibration.Transometer.GetOrAddReceiver(rx.Identifier).IFFilterOffset_kHz);
            Assert.Equal(InstrumentState.Idle, tx.InstrumentState);
        }

        [Fact]
        public void ConnectRefusesAMissingInterfaceOrRecording()
        {
            var iva = IVAManager.Devices.Single(d => d.Identifier == SimulationFixture.Cable);
            Assert.Throws<ConnectionException>(() => iva.Connect(ConnectionType.USB));
            var missing = new SimulatedIVA("SM0000000009", new ConnectionInfo(ConnectionType.Simulation, "Stream=simulatedivaembedded;Directory=Simulation/SM0000000009"));
            Assert.Throws<ConnectionException>(() => missing.Connect());
            Assert.Equal(IVAState.Disconnected, missing.State);
        }

        [Fact]
        public void SweepSetupRefusesAnUnspacedGridOrMixedPowerMeasurements()
        {
            var iva = m_fx.Connect(SimulationFixture.Cable);
            var band = new Range(iva.Configuration.InputFrequencyBand_kHz.Start, iva.Configuration.InputFrequencyBand_kHz.End);
            Assert.Throws<ArgumentException>(() => iva.Reflectometer.SetupMeasurementSweep(false, band));
            Assert.Throws<ArgumentException>(() => iva.Transometer.SetupMeasurementSweep(false, band, new List<AbstractIVA>(), 15));
            var mixed = new List<PowerMeasurement> { new PowerMeasurement("cw", new Range(1e6, 1.1e6)) { Type = PowerMeasurementType.CW }, new PowerMeasurement("mod", new Range(2e6, 2.1e6)) { Type = PowerMeasurementType.Modulated } };
            Assert.Throws<Exception>(() => iva.Spectrometer.SetupMeasurementSweep(false, band, 101, false, mixed));
        }

        [Fact]
        public async Task ReferencePlaneIsDroppedOnAFailedCalibrationAndAgesOut()
        {
            var t0 = DateTime.UtcNow;
            var ideal = new[] { 1, -1, 0 }.Select((g, i) => ((OSLStandard)i, new ComplexNumber(g, 0))).ToDictionary(p => p.Item1, p => p.Item2);
            Func<ReferencePlaneData> identity = () =>
            {
                var p = new ReferencePlaneData { CalDate = t0, Temperature = 30 };
                p.AddPoint(1e6, ideal, ideal, LOInjectionSide.Low);
                p.AddPoint(1e6, ideal, ideal, LOInjectionSide.High);
                p.Validate(t0, 30);
                return p;
            };
            // processing without the standards' sweeps fails and leaves no calibration in use
            var iva = m_fx.Connect(SimulationFixture.Jumper);
            iva.Calibration.ReferencePlane = identity();
            await Assert.ThrowsAsync<KeyNotFoundException>(async () => await new OSLCalibrator(iva).ProcessSweeps(new MeasuredCalKit<OSLStandard>(), CancellationToken.None).LastOrDefaultAsync());
            Assert.False(iva.Calibration.ReferencePlane.IsValid);
            Assert.False(File.Exists(OSLCalibrator.GetFileName(iva)));
            Assert.Equal(51, (await SweepAsync(iva, 51)).Count);

            var plane = identity();
            var steps = new[] { (1, 30, CalStatus.Calibrated), (13, 30, CalStatus.TimeInvalid), (37, 30, CalStatus.Expired), (1, 39, CalStatus.TempInvalid), (1, 37, CalStatus.TempInvalid), (1, 35, CalStatus.Calibrated) };
            foreach (var (hours, temperature, status) in steps)
            {
                plane.Validate(t0.AddHours(hours), temperature);
                Assert.Equal(status, plane.Status);
            }
        }
    }
}
