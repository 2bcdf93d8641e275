/*
 * Bundles one TraceData with its markers, power measurements and optional X and Y zoom ranges, and
 * reports the highest point of that data as a plain X/Y pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mirotix.Platform.Plots
{
    public class Trace
    {
        public TraceData Data;
        public readonly List<Marker> Markers;
        public readonly List<PowerMeasurement> PowerMeasurements;

        /// <summary>
        /// The given lists are copied, so later adds or removes on the caller's lists do not change
        /// this trace, while the Marker and PowerMeasurement objects themselves are shared.
        /// </summary>
        public Trace(TraceData data, List<Marker> markers = null, List<PowerMeasurement> powerMeasurements = null)
        {
            this.Data = data;
            if (markers == null)
                this.Markers = new List<Marker>();
            else
                this.Markers = new List<Marker>(markers);
            if (powerMeasurements == null)
                this.PowerMeasurements = new List<PowerMeasurement>();
            else
                this.PowerMeasurements = new List<PowerMeasurement>(powerMeasurements);
        }

        public Range ZoomX { get; set; }

        public Range ZoomY { get; set; }

        /// <summary>
        /// Null when Data is null or TraceData.Max finds no point; Y is the real part for scalar
        /// data and the magnitude otherwise, the same measure Max uses to choose the point.
        /// </summary>
        public PointD? Maximum
        {
            get
            {
                Tuple<double, ComplexNumber> max = null;
                if (this.Data != null)
                {
                    max = this.Data.Max();
                }
                if (max == null)
                {
                    return null;
                }
                else
                {
                    double x = max.Item1;
                    double y = this.Data.Scalar ? max.Item2.Real : ComplexMath.Mag(max.Item2);
                    return new PointD(x, y);
                }
            }
        }
    }
}
