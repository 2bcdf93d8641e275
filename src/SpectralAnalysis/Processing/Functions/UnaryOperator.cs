/*
 * Maps each point of an incoming trace through Compute, keeping time, units and sweep flags, and
 * emits the mapped trace; subclasses define only Compute.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
    public abstract class UnaryOperator : UnaryFunction
    {
        /// <summary>
        /// When type is null, each output keeps the input trace's measurement type.
        /// </summary>
        public UnaryOperator(MeasurementType? type = null)
        {
            m_type = type;
        }

        public override void Process()
        {
            try
            {
                TraceData tr = m_input.Value;
                if (tr == null)
                {
                    m_output.OnNext(null);
                    return;
                }

                TraceData td = new TraceData(tr.Time_s, m_type ?? tr.Type, tr.XUnit, tr.YUnit, new SortedList<double, ComplexNumber>(), tr.EndOfSweep, tr.CompleteSweep);

                // Points are written in key order into a fresh list, so the input trace is left
                // unchanged.
                for (int i = 0; i < tr.Points.Count; i++)
                {
                    var f = tr.Points.Keys[i];
                    var val = tr.Points.Values[i];
                    td.Points[f] = Compute(f, val);
                }

                m_output.OnNext(td);
            }
            catch (Exception ex)
            {
                m_output.OnError(ex);
            }
        }

        protected abstract ComplexNumber Compute(double x, ComplexNumber y);

        private MeasurementType? m_type;
    }
}
