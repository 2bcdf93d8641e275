/*
 * Tests run simulated instruments through the static device manager. The fixture starts the host
 * once and waits until discovery lists at least two devices. xUnit gives that one fixture to every
 * class in the "Instrument" collection, and those classes don't run in parallel with each other.
 * Tests pick devices by identifier and run sweeps through SweepAsync, which merges the streamed
 * partial results into one list. They check filter alignment, connection refusal, sweep setup
 * checks and reference plane validity, and Dispose disconnects every device after the collection
 * ends.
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
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.Plots;
using Mirotix.Platform.ProtoMan;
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

        /// <summary>
        /// If discovery doesn't reach two devices, the assertion throws here and every test of the
        /// collection fails before it runs.
        /// </summary>
        public SimulationFixture()
        {
            TestHost.Start();
            Assert.True(TestHost.WaitFor(() => IVAManager.Devices.Count() >= 2));
        }

        /// <summary>
        /// Single throws when no device, or more than one, has this identifier.
        /// </summary>
        public AbstractIVA Connect(string id)
        {
            var iva = IVAManager.Devices.Single(d => d.Identifier == id);
            iva.Connect();
            return iva;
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

        /// <summary>
        /// Sets up a sweep over the device's whole input band, then adds each point of every
        /// partial result the observable pushes; LastOrDefaultAsync keeps the await going until the
        /// sweep completes. SortedList.Add throws on a repeated frequency, so partial results must
        /// not overlap.
        /// </summary>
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
        public async Task FilterAlignmentRunsItsSweepsAndGivesAnOffset()
        {
            var tx = m_fx.Connect(SimulationFixture.Cable);
            var rx = m_fx.Connect(SimulationFixture.Jumper);
            var adc = new ADCParams();
            // A fresh object lets the check below compare by reference.
            rx.ADCParams = adc;
            var progress = await new FilterAlignment(tx, rx).Start(tx.Configuration.Reflectometer.ADC, null, CancellationToken.None).ToList();
            // the receiver's own ADC settings are back before the caller's next step
            Assert.Same(adc, rx.ADCParams);
            // Rounding to six places and Distinct leave exactly 10, 20, ... 100, in that order.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => i * 10.0), progress.Select(p => Math.Round(p.Percentage, 6)).Distinct());
            var last = progress.Last();
            Assert.InRange(last.Offset, last.MinOffset, last.MaxOffset);
            // The stored offset is the found one rounded to two decimals plus the receiver's
            // current IF offset, kept in the transmitter's calibration under the receiver's
            // identifier; for example 1.234 and 0.5 give 1.23 + 0.5 = 1.73.
            Assert.Equal((float)Math.Round(last.Offset, 2) + rx.Receiver.IFFilterOffset_kHz, tx.Calibration.Transometer.GetOrAddReceiver(rx.Identifier).IFFilterOffset_kHz);
            Assert.Equal(InstrumentState.Idle, tx.InstrumentState);
        }

        [Fact]
        public void ConnectRefusesAMissingInterfaceOrRecording()
        {
            var iva = IVAManager.Devices.Single(d => d.Identifier == SimulationFixture.Cable);
            Assert.Throws<ConnectionException>(() => iva.Connect(ConnectionType.USB));
            // An identifier outside the discovered set: Connect throws and the device stays
            // Disconnected.
            var missing = new SimulatedIVA("SM0000000009", new ConnectionInfo(ConnectionType.Simulation, "Stream=simulatedivaembedded;Directory=Simulation/SM0000000009"));
            Assert.Throws<ConnectionException>(() => missing.Connect());
            Assert.Equal(IVAState.Disconnected, missing.State);
        }

        [Fact]
        public void SweepSetupRefusesAnUnspacedGridOrMixedPowerMeasurements()
        {
            var iva = m_fx.Connect(SimulationFixture.Cable);
            // Start and end only, with no step, so the grid has no spacing.
            var band = new Range(iva.Configuration.InputFrequencyBand_kHz.Start, iva.Configuration.InputFrequencyBand_kHz.End);
            Assert.Throws<ArgumentException>(() => iva.Reflectometer.SetupMeasurementSweep(false, band));
            Assert.Throws<ArgumentException>(() => iva.Transometer.SetupMeasurementSweep(false, band, new List<AbstractIVA>(), 15));
            var mixed = new List<PowerMeasurement> { new PowerMeasurement("cw", new Range(1e6, 1.1e6)) { Type = PowerMeasurementType.CW }, new PowerMeasurement("mod", new Range(2e6, 2.1e6)) { Type = PowerMeasurementType.Modulated } };
            // Assert.Throws<Exception> passes only on that exact type, not on a subclass.
            Assert.Throws<Exception>(() => iva.Spectrometer.SetupMeasurementSweep(false, band, 101, false, mixed));
            // a zero-span CW sweep of many points is set up, not stepped through for ever
            var cw = new List<PowerMeasurement> { mixed[0] };
            // Wait(5000) turns a setup that never returns into a failure after five seconds
            // instead of a hung run.
            Assert.True(Task.Run(() => iva.Spectrometer.SetupMeasurementSweep(false, new Range(1.05e6, 1.05e6), 101, false, cw)).Wait(5000));
        }

        [Fact]
        public async Task ReferencePlaneIsDroppedOnAFailedCalibrationAndAgesOut()
        {
            var t0 = DateTime.UtcNow;
            var ideal = new[] { 1, -1, 0 }.Select((g, i) => ((OSLStandard)i, new ComplexNumber(g, 0))).ToDictionary(p => p.Item1, p => p.Item2);
            // A factory, so each use gets a new plane; validated at its own date and temperature,
            // it starts valid.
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
            // An empty measured kit holds no standard sweeps to look up.
            await Assert.ThrowsAsync<KeyNotFoundException>(async () => await new OSLCalibrator(iva).ProcessSweeps(new MeasuredCalKit<OSLStandard>(), CancellationToken.None).LastOrDefaultAsync());
            Assert.False(iva.Calibration.ReferencePlane.IsValid);
            Assert.False(File.Exists(OSLCalibrator.GetFileName(iva)));
            Assert.Equal(51, (await SweepAsync(iva, 51)).Count);

            var plane = identity();
            // Each step validates the same plane at some hours after calibration and a
            // temperature. Validity ends between 1 and 13 hours and expiry comes by 37. A rise
            // from 30 to 35 degrees stays calibrated where 37 doesn't, and the last step shows the
            // status recovers when the conditions do.
            var steps = new[] { (1, 30, CalStatus.Calibrated), (13, 30, CalStatus.TimeInvalid), (37, 30, CalStatus.Expired), (1, 39, CalStatus.TempInvalid), (1, 37, CalStatus.TempInvalid), (1, 35, CalStatus.Calibrated) };
            foreach (var (hours, temperature, status) in steps)
            {
                plane.Validate(t0.AddHours(hours), temperature);
                Assert.Equal(status, plane.Status);
            }
        }
    }
}
