/*
 * Holds one sweep's points keyed by X in ascending order, with their units, measurement type and
 * optional power and bandwidth settings. Whether the data is scalar follows from YUnit alone, and
 * the X span, the mean step and the highest point are all derived from Points when asked for. The
 * shorter constructors forward to the full one with the missing settings set to null.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform.Units;

namespace Mirotix.Platform.Plots
{
    public class TraceData
    {
        /// <summary>
        /// Stores the arguments as given; points is kept by reference, not copied, so later changes
        /// the caller makes to that list show in this trace.
        /// </summary>
        public TraceData(double time_s, MeasurementType type, Unit xUnit, Unit? yUnit, SortedList<double, ComplexNumber> points, bool endOfSweep, bool completeSweep, double? p1_dBm = null, double? p2_dBm = null, double? ifbw_kHz = null, double? hpbw_kHz = null)
        {
            this.Time_s = time_s;
            this.Type = type;
            this.XUnit = xUnit;
            this.YUnit = yUnit;
            this.Points = points;
            this.EndOfSweep = endOfSweep;
            this.CompleteSweep = completeSweep;
            this.P1_dBm = p1_dBm;
            this.P2_dBm = p2_dBm;
            this.IFBandwidth_kHz = ifbw_kHz;
            this.HPBandwidth_kHz = hpbw_kHz;
        }

        // Named forms (startOffset ... markers) the report upgrade uses. Two overloads, because optional
        // P1/P2 here would make the seven-argument calls ambiguous with the constructor above.
        public TraceData(double startOffset, MeasurementType measurementType, Unit xUnit, Unit? yUnit, SortedList<double, ComplexNumber> points, bool downloaded = false, bool markers = false)
            : this(startOffset, measurementType, xUnit, yUnit, points, downloaded, markers, null, null, null, null)
        {
        }

        public TraceData(double startOffset, MeasurementType measurementType, Unit xUnit, Unit? yUnit, SortedList<double, ComplexNumber> points, bool downloaded, bool markers, double? p1_dBm, double? p2_dBm)
            : this(startOffset, measurementType, xUnit, yUnit, points, downloaded, markers, p1_dBm, p2_dBm, null, null)
        {
        }

        public double Time_s { get; set; }

        public MeasurementType Type { get; private set; }

        public Unit XUnit { get; private set; }

        public Unit? YUnit { get; private set; }

        /// <summary>
        /// A null Y unit marks complex data; ToCsv refuses such traces, and Max and Trace.Maximum
        /// then compare magnitudes instead of real parts.
        /// </summary>
        public bool Scalar { get { return this.YUnit != null; } }

        public SortedList<double, ComplexNumber> Points { get; private set; }

        public bool EndOfSweep { get; set; }

        public bool CompleteSweep { get; set; }

        public double? P1_dBm { get; private set; }

        public double? P2_dBm { get; private set; }

        public double? IFBandwidth_kHz { get; set; }

        public double? HPBandwidth_kHz { get; set; }

        /// <summary>
        /// The overlap of this trace's X range with another trace's, in this trace's X unit.
        /// </summary>
        public Range XIntersect(TraceData other)
        {
            // The other range is first converted from its own X unit into this one, so the two are
            // compared in the same unit before intersecting.
            return this.Range.Intersect(this.XUnit.Convert(other.Range, other.XUnit));
        }

        /// <summary>
        /// Start and end are the first and last keys, and the step is their distance over the gaps
        /// between points, so keys 100, 200 and 400 give a step of (400 − 100) / 2 = 150; a single
        /// point gives a step of 0, and no points give Range.Empty.
        /// </summary>
        public Range Range
        {
            get
            {
                if (this.Points == null || this.Points.Count == 0)
                {
                    return Platform.Range.Empty;
                }
                double start = this.Points.Keys[0];
                double end = this.Points.Keys[this.Points.Count - 1];
                double step = this.Points.Count > 1 ? Math.Abs(end - start) / (this.Points.Count - 1) : 0;
                return new Range(start, end, step);
            }
        }

        /// <summary>
        /// The point with the highest Y (real part when scalar, magnitude otherwise); the first
        /// of equal highs. Null when there are no points.
        /// </summary>
        public Tuple<double, ComplexNumber> Max()
        {
            Tuple<double, ComplexNumber> max = null;
            if (this.Points == null)
                return max;
            foreach (var pt in this.Points)
            {
                // The strict comparison keeps the earlier point on ties; an empty Points list
                // leaves max null.
                if (max == null || this.ValueOf(pt.Value) > this.ValueOf(max.Item2))
                    max = Tuple.Create(pt.Key, pt.Value);
            }
            return max;
        }

        /// <summary>
        /// Reduces a point to the single number Max compares: the real part for scalar data, the
        /// magnitude otherwise.
        /// </summary>
        private double ValueOf(ComplexNumber c)
        {
            return this.Scalar ? c.Real : ComplexMath.Mag(c);
        }
    }
}
