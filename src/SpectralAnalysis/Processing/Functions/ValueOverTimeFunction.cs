/*
 * Builds a time series from a stream of traces by storing the first point value of each trace
 * against its time since the first stored point. The history in m_points is locked by Process,
 * TrimStart and the MaxBufferSize setter, and is capped by dropping the earliest times. A null
 * input clears it, so the next trace starts a new time origin.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace SpectralAnalysis.Processing.Functions
{
    public class ValueOverTimeFunction : UnaryFunction
    {
        /// <summary>
        /// The default -1, or any negative size, means the history is never trimmed.
        /// </summary>
        public ValueOverTimeFunction(int maxBufferSize = -1)
        {
            m_maxBufferSize = maxBufferSize;
        }

        public int MaxBufferSize
        {
            get { return m_maxBufferSize; }
            set
            {
                lock (m_points)
                {
                    m_maxBufferSize = value;
                    // Shrinking the size trims the oldest points at once. This call takes the
                    // lock used by Process.
                    TrimToBufferSize();
                }
            }
        }

        public void TrimStart(int numPoints)
        {
            if (m_input.Value == null)
            {
                return;
            }

            lock (m_points)
            {
                // Each pass drops the earliest point; numPoints above the stored count makes
                // RemoveAt throw on the emptied list.
                for (int i = 0; i < numPoints; i++)
                {
                    m_points.RemoveAt(0);
                }
            }
        }

        public override void Process()
        {
            try
            {
                var tr = m_input.Value;
                TraceData td;
                lock (m_points)
                {
                    if(tr == null)
                    {
                        m_points.Clear();
                        td = null;
                    }
                    else
                    {
                        if(tr.Points.Count > 0)
                        {
                            if(m_points.Count == 0)
                            {
                                m_startTime_s = tr.Time_s;
                            }
                            // With a start time of 100 s, a trace at 102.5 s is stored under key
                            // 2.5; a later trace with the same relative time overwrites that
                            // point.
                            m_points[tr.Time_s - m_startTime_s] = tr.Points.Values[0];
                            TrimToBufferSize();
                        }
                        // The output gets a copy of the history, so later trimming does not change
                        // traces already emitted; its x unit is seconds and both sweep flags are
                        // false.
                        td = new TraceData(tr.Time_s, tr.Type, Unit.s, tr.YUnit, new SortedList<double, ComplexNumber>(m_points), false, false, tr.P1_dBm, tr.P2_dBm);
                    }
                }
                m_output.OnNext(td);
            }
            catch (Exception ex)
            {
                m_output.OnError(ex);
            }
        }

        private void TrimToBufferSize()
        {
            if(MaxBufferSize < 0)
            {
                return;
            }

            if(m_points.Count > MaxBufferSize)
            {
                // With a limit of 3 and 5 stored points, 2 are removed from the front, which holds
                // the smallest times.
                var amountToRemove = m_points.Count - MaxBufferSize;
                for(int i = 0; i < amountToRemove; ++i)
                {
                    m_points.RemoveAt(0);
                }
            }
        }

        private int m_maxBufferSize;
        private double m_startTime_s;
        private SortedList<double, ComplexNumber> m_points = new SortedList<double, ComplexNumber>();
    }
}
