/*
 * Computes a periodogram range profile, in metres, from each complete sweep, with estimator
 * settings exposed as pass-through properties. Output is emitted only once per finished sweep, not
 * per incoming trace.
 */
using Gardezo.Maths.SpectralAnalysis;
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace SpectralAnalysis.Processing.Functions
{
    public class PeriodogramFunction : UnaryFunction
    {
        public PeriodogramFunction(Gardezo.Maths.SpectralAnalysis.DataType dataType, double velocityFactor)
        {
            m_estimator = new PeriodogramEstimator(dataType, velocityFactor);
            MaxDistStep_m = 0.2;
        }

        public DataType DataType
        {
            get { return m_estimator.Settings.MeasDataType; }
            set { m_estimator.Settings.MeasDataType = value; }
        }

        public double VelocityFactor
        {
            get { return m_estimator.Settings.VelocityFactor; }
            set { m_estimator.Settings.VelocityFactor = value; }
        }

        public double Zo
        {
            get { return m_estimator.Settings.Zo; }
            set { m_estimator.Settings.Zo = value; }
        }

        public WindowFunction Window
        {
            get { return m_estimator.Settings.Window; }
            set { m_estimator.Settings.Window = value; }
        }

        public double SidelobeSuppression
        {
            get { return m_estimator.Settings.SidelobeSuppression; }
            set { m_estimator.Settings.SidelobeSuppression = value; }
        }

        public double MaxDistStep_m { get; set; }

        /// <summary>
        /// Passed unchanged to GetRangeProfile; null is forwarded as is.
        /// </summary>
        public double? MaxDist_m { get; set; }

        public override void Process()
        {
            try
            {
                var tr = m_input.Value;
                if (tr == null)
                {
                    m_output.OnNext(null);
                    return;
                }

                // Traces that are not both complete and at the end of a sweep are dropped without
                // emitting anything, not even null.
                if (!tr.CompleteSweep || !tr.EndOfSweep)
                {
                    return;
                }

                var freqs = tr.Points.Keys;
                // At least two frequency points are needed; a shorter sweep emits null, the same
                // signal a null input sends.
                if (freqs.Count < 2)
                {
                    m_output.OnNext(null);
                    return;
                }

                // MaxDistStep_m, 0.2 by default, feeds the zero-pad factor, recomputed for each
                // sweep's frequencies before the transform.
                m_estimator.Settings.SetOptimalZeroPadFactor(freqs, this.MaxDistStep_m);
                var res = m_estimator.GetRangeProfile(tr.Points.Keys, tr.Points.Values, MaxDist_m);
                var td = new TraceData(tr.Time_s, Mirotix.Platform.MeasurementType.DTF, Unit.m, null, new SortedList<double, ComplexNumber>(res.ComplexPoints), true, true);
                m_output.OnNext(td);
            }
            catch (Exception ex)
            {
                // Errors reach subscribers through OnError rather than propagating out of Process.
                m_output.OnError(ex);
            }
        }

        private PeriodogramEstimator m_estimator;
    }
}
