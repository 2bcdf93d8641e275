/*
 * Tests check distance-to-fault estimators on synthetic sweeps and the processing functions that
 * pass traces through observable chains. EstimatorTests builds shared inputs once: 101 frequencies
 * and reflection coefficients for known faults, which ProcessingChainTests reuses. Chain tests
 * attach functions to Buffer sources and subscribe a Sink that keeps the last value and last
 * error. They then push traces into the buffers and read what reached the sink; estimator failures
 * travel to the sink as errors rather than out of the push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Maths.SpectralAnalysis;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using SpectralAnalysis.Processing;
using SpectralAnalysis.Processing.Functions;
using Xunit;
using Range = Mirotix.Platform.Range;

namespace IVAApp.Tests.Maths
{
    public class EstimatorTests
    {
        // 101 points over 100..600 MHz; one reflection of -20 dB at 10 m (and two at 7 m and 20 m).
        internal const double Vf = 0.8;
        /// <summary>
        /// 100 + 5i for i from 0 to 100 gives 100 to 600 MHz; FreqkHz is the same grid times 1000.
        /// </summary>
        internal static readonly double[] FreqMHz = Enumerable.Range(0, 101).Select(i => 100.0 + 5.0 * i).ToArray();
        internal static readonly double[] FreqkHz = FreqMHz.Select(f => f * 1000).ToArray();
        internal static readonly ComplexNumber[] Fault = SimulatedSignals.ReflectionCoefficientVsFreq(FreqMHz, new[] { 10.0 }, new[] { -20.0 }, Vf);
        private static readonly ComplexNumber[] TwoFaults = SimulatedSignals.ReflectionCoefficientVsFreq(FreqMHz, new[] { 7.0, 20.0 }, new[] { -15.0, -25.0 }, Vf);

        [Fact]
        public void PeriodogramFindsTheFault()
        {
            var estimator = new PeriodogramEstimator(DataType.RETURN_LOSS, Vf);
            estimator.Settings.InterpolatePeaks = true;
            var result = estimator.GetRangeProfile(FreqkHz, Fault);
            // A precision of 1 means both values must round to the same one-decimal number.
            Assert.Equal(10.0, result.DistanceToFault_m, 1);
            Assert.Equal(-20.0, result.MagnitudeOfFault_logMag, 1);
            // a fault in the first bin is kept as found, not fitted against the far end
            var edge = estimator.GetRangeProfile(FreqkHz, SimulatedSignals.ReflectionCoefficientVsFreq(FreqMHz, new[] { 0.0 }, new[] { -10.0 }, Vf));
            Assert.Equal(0.0, edge.DistanceToFault_m, 1);
            Assert.Equal(-10.0, edge.MagnitudeOfFault_logMag, 1);

            // The same 50 goes to the estimator and to the signal generator.
            var pim = new PeriodogramEstimator(DataType.PIM, Vf, 50).GetRangeProfile(FreqkHz, SimulatedSignals.PIMVsFreq(FreqMHz, new[] { 12.0 }, new[] { -90.0 }, 50, Vf));
            Assert.Equal(12.0, pim.DistanceToFault_m, 1);
            Assert.Equal(-90.0, pim.MagnitudeOfFault_logMag, 1);
        }

        [Fact]
        public void PronyFindsTheFaults()
        {
            var result = new PronyEstimator(DataType.RETURN_LOSS, Vf).GetRangeProfile(FreqkHz, TwoFaults);
            Assert.Equal(2, result.NumFaults);
            // GetPeaks(-30) includes the -25 dB fault; ordering by distance puts the 7 m one
            // first.
            var peaks = result.GetPeaks(-30).OrderBy(p => p.Key).ToList();
            Assert.Equal(7.0, peaks[0].Key, 1);
            Assert.Equal(-15.0, peaks[0].Value, 1);
            Assert.Equal(20.0, peaks[1].Key, 1);
        }

        [Fact]
        public void ModifiedCovarianceFindsTheFault()
        {
            var result = new ModifiedCovarianceEstimator(DataType.RETURN_LOSS, Vf).GetRangeProfile(FreqkHz, Fault);
            Assert.Equal(10.0, result.DistanceToFault_m, 1);
            // Magnitude within ±0.5 dB, looser than the one-decimal check on distance.
            Assert.InRange(result.MagnitudeOfFault_logMag, -20.5, -19.5);
        }

        [Fact]
        public void EstimatorsRefuseBadSweepsAndSettings()
        {
            var prony = new PronyEstimator(DataType.RETURN_LOSS, Vf);
            // 50 values against 101 frequencies; the next line gives the frequencies in descending
            // order.
            Assert.Throws<ArgumentException>(() => prony.GetRangeProfile(FreqkHz, Fault.Take(50).ToArray()));
            Assert.Throws<ArgumentException>(() => prony.GetRangeProfile(FreqkHz.Reverse().ToArray(), Fault));
            // Reading Results before any estimate throws.
            Assert.Throws<SpectralAnalysisException>(() => new PronyEstimator(DataType.RETURN_LOSS, Vf).Results.NumFaults.ToString());
            prony.Settings.MaxFaults = 1;
            // With MaxFaults 1, a sweep holding two faults throws.
            Assert.Throws<SpectralAnalysisException>(() => prony.GetRangeProfile(FreqkHz, TwoFaults));
            // 201 points from 100000 to 600000 kHz in 2500 kHz steps, the same span at twice the
            // density; the estimator refuses it.
            var wide = Enumerable.Range(0, 201).Select(i => 100000.0 + 2500 * i).ToArray();
            Assert.Throws<ArgumentException>(() => new ModifiedCovarianceEstimator(DataType.RETURN_LOSS, Vf).GetRangeProfile(wide, new ComplexNumber[201]));
            var settings = new PeriodogramEstimator(DataType.RETURN_LOSS, Vf).Settings;
            Assert.Throws<ArgumentException>(() => settings.VelocityFactor = 1.1);
            // Zero as the second argument is refused.
            Assert.Throws<ArgumentException>(() => settings.SetOptimalZeroPadFactor(101, 0, 0.2));
        }

        [Fact]
        public void PolyFitRecoversAKnownPolynomial()
        {
            // Offsets -50 to 50 kHz with rejection 3 - 0.5x + 0.02x²; at x = 10 that is 3 - 5 + 2
            // = 0. Coefficients come back lowest order first.
            var points = Enumerable.Range(-5, 11).Select(i => new LeastSquaresPolyFit.FilterRejection { FreqOffset_kHz = i * 10.0, Rejection = 3.0 - 0.5 * i * 10.0 + 0.02 * i * 10.0 * i * 10.0 }).ToArray();
            var c = new LeastSquaresPolyFit().CalculateLeastSquaresPolyFit(points);
            Assert.Equal(3.0, c[0], 9);
            Assert.Equal(-0.5, c[1], 9);
            Assert.Equal(0.02, c[2], 9);
            // Two points, fewer than the three coefficients, are refused.
            Assert.Throws<ArgumentException>(() => new LeastSquaresPolyFit().CalculateLeastSquaresPolyFit(points.Take(2).ToArray()));
        }
    }

    public class ProcessingChainTests
    {
        /// <summary>
        /// Keeps only the latest trace and error, so a null pushed by a function replaces the last
        /// trace and reads as null.
        /// </summary>
        private class Sink : IObserver<TraceData>
        {
            public TraceData Last;
            public Exception Error;
            public void OnCompleted() { }
            public void OnError(Exception e) { Error = e; }
            public void OnNext(TraceData t) { Last = t; }
        }

        /// <summary>
        /// Real-only points; ToDictionary throws on a repeated x.
        /// </summary>
        private static TraceData Scalar(double t, Unit x, Unit y, params (double x, double y)[] points)
        {
            return new TraceData(t, MeasurementType.ReturnLoss, x, y, new SortedList<double, ComplexNumber>(points.ToDictionary(p => p.x, p => new ComplexNumber(p.y, 0))), true, true);
        }

        private static TraceData Complex(params (double x, ComplexNumber y)[] points)
        {
            return new TraceData(0, MeasurementType.DTF, Unit.m, null, new SortedList<double, ComplexNumber>(points.ToDictionary(p => p.x, p => p.y)), true, true);
        }

        /// <summary>
        /// Subscribes the sink first, then attaches the source; tests push traces into the source
        /// afterwards.
        /// </summary>
        private static Sink Run(UnaryFunction function, Buffer<TraceData> source)
        {
            var sink = new Sink();
            function.Subscribe(sink);
            function.Source = source;
            return sink;
        }

        [Fact]
        public void AFailedEstimateReachesTheSubscriberAsAnError()
        {
            var source = new Buffer<TraceData>();
            // With SVDThreshold 0 the estimate fails; the error arrives through OnError while
            // source.OnNext returns normally.
            var failed = Run(new ModifiedCovarianceFunction(DataType.RETURN_LOSS) { VelocityFactor = EstimatorTests.Vf, SVDThreshold = 0 }, source);
            var sweep = new SortedList<double, ComplexNumber>(EstimatorTests.FreqkHz.Zip(EstimatorTests.Fault).ToDictionary(p => p.First, p => p.Second));
            source.OnNext(new TraceData(1, MeasurementType.ReturnLoss, Unit.kHz, null, sweep, true, true));
            Assert.IsType<SpectralAnalysisException>(failed.Error);
        }

        [Fact]
        public void BinaryFunctionsCombineTracesOnDifferentGrids()
        {
            var a = new Buffer<TraceData>();
            var b = new Buffer<TraceData>();
            var add = new AdditionFunction();
            var sink = new Sink();
            add.Subscribe(sink);
            add.SourceA = a;
            add.SourceB = b;
            // a covers 100..200 MHz valued x/10; b covers 150..250 MHz in kHz, valued 2. The
            // 150..200 MHz overlap comes out in a's MHz keys: 15 + 2 = 17 at 150 and 20 + 2 = 22
            // at 200.
            a.OnNext(Scalar(0, Unit.MHz, Unit.dB, Enumerable.Range(0, 11).Select(i => (100.0 + 10 * i, (100.0 + 10 * i) / 10)).ToArray()));
            b.OnNext(Scalar(1, Unit.kHz, Unit.dB, Enumerable.Range(0, 21).Select(i => (150000.0 + 5000 * i, 2.0)).ToArray()));
            Assert.Equal(BinarySourceCompatibility.PartialRange, BinaryFunction.DetermineCompatibility(a.Value, b.Value));
            Assert.Equal(150, sink.Last.Points.Keys.First());
            Assert.Equal(17, sink.Last.Points[150].Real, 9);
            Assert.Equal(22, sink.Last.Points[200].Real, 9);
            // 300 and 400 MHz don't overlap a's 100..200, so the function pushes null.
            b.OnNext(Scalar(2, Unit.MHz, Unit.dB, (300, 1), (400, 1)));
            Assert.Null(sink.Last);
            // traces of one type whose units don't mix give no result rather than throwing
            a.OnNext(Scalar(3, Unit.MHz, Unit.deg, (100, 10), (200, 20)));
            b.OnNext(Scalar(3, Unit.MHz, Unit.dB, (100, -3), (200, -4)));
            Assert.Equal(BinarySourceCompatibility.Nill, BinaryFunction.DetermineCompatibility(a.Value, b.Value));
            Assert.Null(sink.Last);
        }

        [Fact]
        public void UnaryFunctionsScaleAndFormat()
        {
            var source = new Buffer<TraceData>();
            // All three functions hang off one source and see the same trace.
            var loss = Run(new CableLossFunction { CableLoss_dB_per_m = 0.5 }, source);
            var pow = Run(new PowFunction(2, MeasurementType.CableLoss), source);
            var format = new FormatFunction(new Dictionary<Unit, Range> { { Unit.dB, new Range(-60, 0) } });
            var formatted = Run(format, source);
            format.SetUnits(Unit.ft, Unit.dB);
            source.OnNext(Complex((0, new ComplexNumber(0.1, 0)), (10, new ComplexNumber(0, 0.1))));
            // 0.3162 is 0.1 × 10^(10/20), a 10 dB rise, twice 0.5 dB/m × 10 m.
            Assert.Equal(0.3162, loss.Last.Points[10].Imag, 4);
            // (0.1j)² = -0.01.
            Assert.Equal(-0.01, pow.Last.Points[10].Real, 9);
            Assert.Equal(MeasurementType.CableLoss, pow.Last.Type);
            // 20·log10(0.1) = -20 dB, and the keys in metres are converted to feet.
            Assert.Equal(-20, formatted.Last.Points.Values.First().Real, 6);
            Assert.Equal(UnitExtensions.Convert(Unit.ft, 10, Unit.m), formatted.Last.Points.Keys.Last(), 6);
            format.XUnit = Unit.MHz;
            // Setting a frequency X unit on a distance trace emits null at once, with no new trace
            // pushed.
            Assert.Null(formatted.Last);
        }

        [Fact]
        public void ValueOverTimeAndBufferRelay()
        {
            var source = new Buffer<TraceData>();
            var history = Run(new ValueOverTimeFunction(3), source);
            for (int i = 0; i < 5; i++)
                source.OnNext(Scalar(10 + 0.5 * i, Unit.MHz, Unit.dBm, (700, -100 - i), (710, 0)));
            // Keeps the last three of five traces, keyed by seconds since the first trace at 10,
            // so 11, 11.5 and 12 become 1, 1.5 and 2. The -104 is the 700 point of the i = 4
            // trace.
            Assert.Equal(new[] { 1.0, 1.5, 2.0 }, history.Last.Points.Keys);
            Assert.Equal(-104, history.Last.Points[2.0].Real);
            Assert.Equal(Unit.s, history.Last.XUnit);

            var upstream = new Buffer<int>();
            var buffer = new Buffer<int>();
            var relayed = new List<int>();
            buffer.Subscribe(System.Reactive.Observer.Create<int>(relayed.Add));
            buffer.Source = upstream;
            upstream.OnNext(5);
            upstream.OnNext(7);
            // Value holds the latest item, and subscribers received each one.
            Assert.Equal(7, buffer.Value);
            Assert.Equal(new[] { 5, 7 }, relayed);

            // an observer that unsubscribes while it is notified leaves the others theirs
            IDisposable first = null;
            // first is assigned only after Subscribe returns, so the lambda relies on no
            // notification arriving during Subscribe.
            first = buffer.Subscribe(System.Reactive.Observer.Create<int>(v => first.Dispose()));
            upstream.OnNext(9);
            Assert.Equal(new[] { 5, 7, 9 }, relayed);
        }
    }
}
