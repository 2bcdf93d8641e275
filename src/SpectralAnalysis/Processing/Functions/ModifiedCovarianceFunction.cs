/*
 * Turns each finished frequency sweep into a distance-to-fault range profile with a modified
 * covariance estimator. Every tuning property reads or writes the estimator's settings directly,
 * so a change applies to the next sweep Process handles; only MaxDistStep is held here. Process
 * forwards a null input as null, emits nothing for traces that are not the end of a sweep, and
 * reports any exception through the output's error channel instead of throwing.
 */
using Gardezo.Maths.SpectralAnalysis;
using System;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
    public class ModifiedCovarianceFunction : UnaryFunction
    {
        public ModifiedCovarianceFunction(DataType dataType)
        {
            m_estimator = new ModifiedCovarianceEstimator(dataType, 0.82);
            // MaxDistStep starts at 0.2 and is passed to the zero-pad calculation on every sweep.
            MaxDistStep = 0.2;
        }

        public DataType DataType
        {
            get { return m_estimator.Settings.MeasDataType; }
            set { m_estimator.Settings.MeasDataType = value; }
        }

        public int MaxInputLength
        {
            get { return m_estimator.Settings.MaxInputLength; }
            set { m_estimator.Settings.MaxInputLength = value; }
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

        public double SVDThreshold
        {
            get { return m_estimator.Settings.SVDThreshold; }
            set { m_estimator.Settings.SVDThreshold = value; }
        }

        public bool SVDNoiseReduction
        {
            get { return m_estimator.Settings.SVDNoiseReduction; }
            set { m_estimator.Settings.SVDNoiseReduction = value; }
        }

        public int MaxFaults
        {
            get { return m_estimator.Settings.MaxFaults; }
            set { m_estimator.Settings.MaxFaults = value; }
        }

        public int FilterOrder
        {
            get { return m_estimator.Settings.FilterOrder; }
            set { m_estimator.Settings.FilterOrder = value; }
        }

        public double ExtrapolationFactor
        {
            get { return m_estimator.Settings.ExtrapolationFactor; }
            set { m_estimator.Settings.ExtrapolationFactor = value; }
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

        public double MaxDistStep { get; set; }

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

                if (tr.EndOfSweep)
                {
                    // The zero-pad factor is recomputed from this sweep's frequency keys before
                    // each profile, so it always matches the frequencies being transformed.
                    m_estimator.Settings.SetOptimalZeroPadFactor(tr.Points.Keys, MaxDistStep);
                    var res = m_estimator.GetRangeProfile(tr.Points.Keys, tr.Points.Values);
                    // The result is a new trace in metres with no Y unit, taking the input's time,
                    // with the profile copied into its own sorted list and both sweep flags set
                    // true, so it is marked as one finished sweep.
                    var td = new TraceData(tr.Time_s, Mirotix.Platform.MeasurementType.DTF, Mirotix.Platform.Units.Unit.m, null, new System.Collections.Generic.SortedList<double, Mirotix.Platform.ComplexNumber>(res.ComplexPoints), true, true);

                    m_output.OnNext(td);
                }
            }
            catch (Exception ex)
            {
                m_output.OnError(ex);
            }
        }

        private ModifiedCovarianceEstimator m_estimator;
    }
}
