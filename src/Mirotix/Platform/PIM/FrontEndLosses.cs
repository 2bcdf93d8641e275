/*
 * Models front-end losses as one path per transmitter and one for the receiver, each made of named
 * bands that map frequency to loss. A lookup starts in PathData.GetLoss_dB, which picks the first
 * band whose frequency span contains the frequency. It then calls BandData.GetLoss_dB, which
 * interpolates linearly between neighbouring points. A frequency that no band covers gives 0 dB.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirotix.Platform.PIM
{
    public class FrontEndLosses
    {
        public Dictionary<TransmitterID, PathData> Tx { get; private set; }

        public PathData Rx { get; set; }

        public FrontEndLosses()
        {
            Tx = new Dictionary<TransmitterID, PathData>();
            // Each defined TransmitterID gets an empty path up front, so Tx has an entry for every
            // ID from the start.
            foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
            {
                Tx[id] = new PathData();
            }

            Rx = new PathData();
        }

        public class PathData
        {
            public Dictionary<string, BandData> Bands { get; private set; }

            public PathData() 
            {
                Bands = new Dictionary<string, BandData>();
            }

            /// <summary>
            /// Bands are scanned in dictionary enumeration order, and the first whose end
            /// frequencies, inclusive, bracket freq_kHz wins, so with overlapping bands that order
            /// decides; bands with no points are skipped.
            /// </summary>
            public double GetLoss_dB(double freq_kHz)
            {
                BandData band = null;
                
                foreach (BandData bandData in Bands.Values)
                {
                    if (bandData.Count > 0)
                    {
                        if (bandData.Frequencies_kHz[0] <= freq_kHz && freq_kHz <= bandData.Frequencies_kHz[bandData.Count - 1])
                        {
                            band = bandData;
                            break;
                        }
                    }
                }

                return (band != null) ? band.GetLoss_dB(freq_kHz) : 0.0;
            }
        }

        public class BandData : IEnumerable<KeyValuePair<double, double>>
        {
            /// <summary>
            /// Kept sorted by frequency, which the end checks and the search in GetLoss_dB rely on;
            /// setting a frequency that already exists replaces its loss.
            /// </summary>
            private SortedList<double, double> m_points;

            public BandData()
            {
                m_points = new SortedList<double, double>();
            }

            public int Count
            {
                get { return m_points.Count; }
            }

            public IList<double> Frequencies_kHz
            {
                get { return m_points.Keys; }
            }

            public IList<double> Losses_dB
            {
                get { return m_points.Values; }
            }

            /// <summary>
            /// Gives 0 dB with no points and the single loss with one point; otherwise it
            /// interpolates, extrapolating beyond either end from the outermost pair. Example: 100
            /// kHz at 1 dB and 300 kHz at 2 dB give 1.5 dB at 200 kHz and 2.5 dB at 400 kHz.
            /// </summary>
            public double GetLoss_dB(double freq_kHz)
            {
                if (Count == 0)
                {
                    return 0.0;
                }
                else if (Count == 1)
                {
                    return Losses_dB[0];
                }
                int lowerIndex, upperIndex;
                if (freq_kHz <= Frequencies_kHz[0])
                {
                    lowerIndex = 0;
                    upperIndex = 1;
                }
                else if (freq_kHz >= Frequencies_kHz[Count - 1])
                {
                    lowerIndex = Count - 2;
                    upperIndex = Count - 1;
                }
                else
                {
                    // A linear search for the first frequency above freq_kHz; the range checks
                    // above ensure one exists, so k stays below Count.
                    int k = 1;
                    for (; k < Count; k++)
                    {
                        if (Frequencies_kHz[k] > freq_kHz) { break; }
                    }
                    lowerIndex = k - 1;
                    upperIndex = k;
                }
                double deltaFreq_kHz = Frequencies_kHz[upperIndex] - Frequencies_kHz[lowerIndex];
                if (deltaFreq_kHz == 0.0)
                {
                    return Losses_dB[upperIndex];
                }
                double lower = Losses_dB[lowerIndex];
                double upper = Losses_dB[upperIndex];
                return lower + (upper - lower) / deltaFreq_kHz * (freq_kHz - Frequencies_kHz[lowerIndex]);
            }

            public void SetLoss(double freq_kHz, double loss_dB)
            {
                m_points[freq_kHz] = loss_dB;
            }

            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Enumerates the points in ascending frequency.
            /// </summary>
            public IEnumerator<KeyValuePair<double, double>> GetEnumerator()
            {
                return m_points.GetEnumerator();
            }
        }
    }
}
