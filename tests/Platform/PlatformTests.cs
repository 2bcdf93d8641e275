/*
 * Tests cover platform value types and helpers: unit conversion and formatting, Range parsing and
 * stepping, and the CSV round trip of plot data. They also cover limit judgement of traces, OSL
 * calibration constants and table interpolation, and the frequency arithmetic of PIM products and
 * sweeps. Each class builds its inputs inline; Sample, Run and Make build one base value that
 * tests then vary one property at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.PIM;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Xunit;
using Range = Mirotix.Platform.Range;

namespace IVAApp.Tests.Platform
{
    public class UnitTests
    {
        [Fact]
        public void ConvertsPowerReturnLossAndFrequency()
        {
            // Convert is called on the target unit with the value and its source unit: 30 dBm
            // gives 1 W.
            Assert.Equal(1.0, Unit.W.Convert(30, Unit.dBm), 9);
            Assert.Equal(30.0, Unit.dBm.Convert(1, Unit.W), 9);
            // A reflection of -20 dB is |rho| = 0.1, a VSWR of 1.1/0.9.
            Assert.Equal(1.1 / 0.9, Unit.VSWR.Convert(-20, Unit.dB), 6);
            Assert.Equal(-20.0, Unit.dB.Convert(1.1 / 0.9, Unit.VSWR), 6);
            Assert.Equal(1500.0, Unit.kHz.Convert(1.5, Unit.MHz), 9);
            // One decimal under the invariant culture.
            Assert.Equal("1.5 MHz", Unit.MHz.Format(1.5, 1, null, System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void RefusesConversionBetweenCategories()
        {
            Assert.False(Unit.MHz.CanConvert(Unit.dBm));
            // Any exception type passes.
            Assert.ThrowsAny<Exception>(() => Unit.MHz.Convert(1, Unit.dBm));
        }
    }

    public class RangeTests
    {
        [Fact]
        public void ParsesFormatsAndSteps()
        {
            // Start:end:step; values go 0, 3, 6, 9 and then add the end, 10, though it is off the
            // step.
            var range = Range.Parse("0:10:3");
            Assert.Equal("0:10:3", range.ToString());
            Assert.Equal(new List<double> { 0, 3, 6, 9, 10 }, range.GetValues());
            // A comma decimal is read as a point.
            Assert.Equal("1.5:2", Range.Parse("1,5:2").ToString());
            // The intersection keeps the left range's step of 3.
            Assert.Equal(new Range(5, 10, 3), range.Intersect(new Range(5, 20)));
            Assert.Equal(Range.Empty, range.Intersect(new Range(11, 20)));
            // Values are 0, 6 and 10; 9.5 is 0.5 from 10 and 3.5 from 6.
            Assert.Equal(10.0, new Range(0, 10, 6).GetClosestValueInRange(9.5));
        }

        [Fact]
        public void RefusesMalformedText()
        {
            Assert.Throws<FormatException>(() => Range.Parse("1:2:3:4"));
            Assert.Throws<FormatException>(() => Range.Parse("a:b"));
            // Without a step, GetValues refuses.
            Assert.Throws<ArgumentException>(() => new Range(0, 1).GetValues());
        }
    }

    public class PlotDataTests
    {
        /// <summary>
        /// Three points, M2 referencing M1, one power measurement and both zooms, so one round trip
        /// checks each of these.
        /// </summary>
        private static PlotData Sample()
        {
            var points = new SortedList<double, ComplexNumber> { { 100, new ComplexNumber(-12.5, 0) }, { 200, new ComplexNumber(-20.25, 0) }, { 300, new ComplexNumber(-8, 0) } };
            var m1 = new Marker("M1") { Type = MarkerType.Max, X = 300, Y = -8 };
            var m2 = new Marker("M2") { Type = MarkerType.Value, X = 100, Y = -12.5, Reference = m1 };
            var data = new TraceData(0, MeasurementType.ReturnLoss, Unit.MHz, Unit.dB, points, true, true, p1_dBm: 10, p2_dBm: 11);
            var pd = new PlotData();
            pd.Traces.Add(new Trace(data, new List<Marker> { m1, m2 }, new List<PowerMeasurement> { new PowerMeasurement("P1", new Range(100, 200)) }) { ZoomX = new Range(100, 300), ZoomY = new Range(-30, 0) });
            return pd;
        }

        [Fact]
        public void CsvRoundTripsTracesMarkersAndPowerMeasurements()
        {
            var back = PlotData.FromCsv(Sample().ToCsv());

            var trace = Assert.Single(back.Traces);
            Assert.Equal(MeasurementType.ReturnLoss, trace.Data.Type);
            Assert.Equal(Unit.MHz, trace.Data.XUnit);
            Assert.Equal(new[] { 100.0, 200, 300 }, trace.Data.Points.Keys);
            Assert.Equal(-20.25, trace.Data.Points[200].Real);
            Assert.Equal(11, trace.Data.P2_dBm);
            Assert.Equal(new Range(-30, 0), trace.ZoomY);
            Assert.Equal(new[] { "M1", "M2" }, trace.Markers.Select(m => m.Id));
            // The reference comes back as a link to the loaded M1 object, not a separate copy.
            Assert.Same(trace.Markers[0], trace.Markers[1].Reference);
            Assert.Equal(MarkerType.Max, trace.Markers[0].Type);
            Assert.Equal(new Range(100, 200), Assert.Single(trace.PowerMeasurements).Range_kHz);
        }

        [Fact]
        public void RefusesOtherContentAndVersions()
        {
            string csv = Sample().ToCsv();
            string version = (1.0).ToString();
            // A higher version and version 0 are both refused.
            Assert.Throws<InvalidOperationException>(() => PlotData.FromCsv(csv.Replace("Version," + version, "Version," + (2.0).ToString())));
            Assert.Throws<InvalidOperationException>(() => PlotData.FromCsv(csv.Replace("Version," + version, "Version,0")));
            Assert.Throws<InvalidOperationException>(() => PlotData.FromCsv("[]\nContent,Other\n"));
        }
    }

    public class LimitTests
    {
        /// <summary>
        /// Values are -20, -14 and -16: the max is -14, the min is -20 and the spread is 6 dB.
        /// </summary>
        private static readonly PointD[] Trace = { new PointD(100, -20), new PointD(200, -14), new PointD(300, -16) };

        /// <summary>
        /// Feeds points in MHz and dB with no carrier powers; IsPassing is null while undetermined.
        /// </summary>
        private static bool? Run(Limit limit, IEnumerable<PointD> points = null)
        {
            var result = new LimitResult(limit);
            result.Update(points ?? Trace, Unit.MHz, Unit.dB, null, null);
            return result.IsPassing;
        }

        private static Limit Make(LimitType type, double y, double x1 = 100, double x2 = 300)
        {
            // A flat limit from x1 to x2 at y.
            return new Limit("L") { Type = type, X1 = x1, X2 = x2, Y1 = y, Y2 = y, XUnit = Unit.MHz, YUnit = Unit.dB };
        }

        [Fact]
        public void MinimumMaximumToleranceAndRippleJudgeATrace()
        {
            // A trace touching the limit passes: -14 against Maximum -14.
            Assert.True(Run(Make(LimitType.Maximum, -14)));
            Assert.False(Run(Make(LimitType.Maximum, -15)));
            Assert.True(Run(Make(LimitType.Minimum, -20)));
            Assert.False(Run(Make(LimitType.Minimum, -19)));
            var tolerance = Make(LimitType.Tolerance, -17);
            tolerance.Tolerance = 3;
            // -17 ± 3 spans -20 to -14 and takes in the whole trace; ± 2 leaves -20 and -14 out.
            Assert.True(Run(tolerance));
            tolerance.Tolerance = 2;
            Assert.False(Run(tolerance));
            var ripple = Make(LimitType.Ripple, 0);
            ripple.Ripple = 7;
            // The 6 dB spread passes a ripple of 7 and fails at 6, so a spread equal to the ripple
            // fails, unlike the Maximum edge above.
            Assert.True(Run(ripple));
            ripple.Ripple = 6;
            Assert.False(Run(ripple));
        }

        [Fact]
        public void DbcLimitsJudgeADbmTraceWithTheCarrierPowers()
        {
            var tolerance = Make(LimitType.Tolerance, -57);
            tolerance.YUnit = Unit.dBc;
            tolerance.Tolerance = 3;
            var result = new LimitResult(tolerance);
            // Against 40 dBm carriers the dBm trace reads -60 to -54 dBc, just inside -57 ± 3.
            result.Update(Trace, Unit.MHz, Unit.dBm, 40, 40);
            Assert.True(result.IsPassing);
            var ripple = Make(LimitType.Ripple, 0);
            ripple.YUnit = Unit.dBc;
            ripple.Ripple = 7;
            result = new LimitResult(ripple);
            result.Update(Trace, Unit.MHz, Unit.dBm, 40, 40);
            Assert.True(result.IsPassing);
        }

        [Fact]
        public void PassIsUndeterminedUntilTheTraceCoversTheLimit()
        {
            // The limit runs to 400, past the trace's end at 300. With no point over -10 the
            // result stays null, but the 200 point at -14 already breaks -15 and fails.
            Assert.Null(Run(Make(LimitType.Maximum, -10, 100, 400)));
            Assert.False(Run(Make(LimitType.Maximum, -15, 100, 400)));
            var invalid = Make(LimitType.Maximum, -10);
            invalid.Y2 = -11;
            Assert.False(invalid.IsValid);
            // Calling Test on an invalid limit throws instead of judging.
            Assert.Throws<InvalidOperationException>(() => invalid.Test(new LimitResult(invalid), Unit.dB, null, null));
        }
    }

    public class CalibrationTests
    {
        [Fact]
        public void OslConstantsGiveBackAKnownLoad()
        {
            var a = new ComplexNumber(0.05, -0.02);
            var b = new ComplexNumber(0.9, 0.1);
            var c = new ComplexNumber(-0.1, 0.05);
            // Error model with three complex constants; measuring each ideal standard through it
            // gives the inputs to solve for them.
            Func<ComplexNumber, ComplexNumber> measure = rho => (a + b * rho) / (1 + c * rho);
            var standards = new Dictionary<OSLStandard, ComplexNumber>
            {
                { OSLStandard.Open, new ComplexNumber(1, 0) },
                { OSLStandard.Short, new ComplexNumber(-1, 0) },
                { OSLStandard.Load, new ComplexNumber(0, 0) }
            };
            var measured = standards.ToDictionary(s => s.Key, s => measure(s.Value));

            var constants = RefCalUtilities.CalculateConstants(standards, measured);
            var load = new ComplexNumber(0.2, -0.3);
            // Correcting a measured unknown load with the solved constants gives it back to nine
            // decimals.
            var rho2 = RefCalUtilities.GetReflectionCoefficient(constants, measure(load));

            Assert.Equal(load.Real, rho2.Real, 9);
            Assert.Equal(load.Imag, rho2.Imag, 9);
            measured.Remove(OSLStandard.Load);
            // Two standards are refused.
            Assert.Throws<ArgumentException>(() => RefCalUtilities.CalculateConstants(standards, measured));
        }

        [Fact]
        public void TablesOfTwoPointsOrOneColumnInterpolate()
        {
            var zero = new ComplexNumber(0, 0);
            var refCal = RefCalUtilities.Interpolate(1.5, new List<double> { 1, 2 }, new List<RefCalConstants> { new RefCalConstants(zero, new ComplexNumber(1, 0), zero), new RefCalConstants(new ComplexNumber(0.2, 0), new ComplexNumber(3, 0), zero) });
            // At 1.5, halfway between 1 and 2: A goes from 0 to 0.2 and gives 0.1, and B goes from
            // 1 to 3 and gives 2.
            Assert.Equal(0.1, refCal.A.Real, 9);
            Assert.Equal(2.0, refCal.B.Real, 9);
            var sixPort = SixPortUtilities.Interpolate(1.5, new List<double> { 1, 2 }, new List<SixPortConstants> { new SixPortConstants { Kpwr = 1 }, new SixPortConstants { Kpwr = 3 } });
            Assert.Equal(2.0, sixPort.Kpwr, 9);
            var rx = new Gardezo.IVACore.RxData();
            rx.AddPoint(Gardezo.IVACommon.LOInjectionSide.Low, 1e6, -10, 1000);
            rx.AddPoint(Gardezo.IVACommon.LOInjectionSide.Low, 1e6, -20, 100);
            // One frequency column: 2e6 lies beyond it, and 550, halfway between 100 and 1000,
            // gives halfway between -20 and -10.
            Assert.Equal(-15, rx.GetCalibratedPoint(Gardezo.IVACommon.LOInjectionSide.Low, 2e6, 550, null), 6);
        }
    }

    public class PimProductTests
    {
        [Fact]
        public void ProductFrequenciesOfATonePair()
        {
            var im3l = Product.ByName("IM3L");
            // 2 × 935 − 960 = 910.
            Assert.Equal(910, im3l.GetRxFrequency_kHz(935, 960));
            // The carriers' order does not matter to an intermodulation product.
            Assert.Equal(910, im3l.GetRxFrequency_kHz(960, 935));
            // 2 × 960 − 935 = 985.
            Assert.Equal(985, Product.ByOrderAndSide(3, ProductSide.High).GetRxFrequency_kHz(935, 960));
            // Solves for Tx1: with the other carrier at 960 and the product at 910, 2 × 935 − 960
            // = 910.
            Assert.Equal(935, im3l.GetTxSweptFrequency_kHz(TransmitterID.Tx1, 960, 910));
            // 2 × 960 = 1920.
            Assert.Equal(1920, Product.ByName("F2H2").GetRxFrequency_kHz(935, 960));
            Assert.Null(Product.ByOrderAndSide(4, ProductSide.Low));
        }

        [Fact]
        public void SweepsKeepTheirGridAndSinglePoints()
        {
            Func<string, Measurement> measure = p => new Measurement(Product.ByName(p), default(FrontPort), default(FrontPort), default(RxSwitch));
            // A zero-span range gives one point.
            Assert.Equal(1, new PIMSweep(TransmitterID.Tx2, measure("F1H2"), 1, 900, new Range(1800, 1800), 1).PointCount);
            var im3 = new PIMSweep(TransmitterID.Tx1, measure("IM3L"), 4, 1000, new Range(800, 905), 10, null);
            // 600 is 2 × 800 − 1000; 808 is 2 × 904 − 1000, matching a Tx end of 904, the last
            // value from 800 in steps of 4 not above 905.
            Assert.Equal(new Range(600, 808), im3.RxRange_kHz);
            var harmonic = new PIMSweep(TransmitterID.Tx2, measure("F1H2"), 1, 900, new Range(950, 1000), 1, null);
            // Task.Run with Wait(5000) turns a call that never returns into a failure after five
            // seconds.
            Assert.True(System.Threading.Tasks.Task.Run(() => Assert.Throws<PIMSweep.TxRangeException>(() => harmonic.AvoidTxCollisions(100))).Wait(5000));
            // exactly one guard band away is no collision
            harmonic.AvoidTxCollisions(50);
            // 950 is exactly 50 from the 900 carrier, and the range shrinks to that single point.
            Assert.Equal(new Range(950, 950), harmonic.TxRange_kHz);
        }
    }
}
