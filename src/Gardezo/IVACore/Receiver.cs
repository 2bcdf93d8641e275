using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.IVACommon;
using Gardezo.Maths.SpectralAnalysis;
using Mirotix.Platform;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Provides control of IVA receiver
    /// </summary>
    public class Receiver : AbstractReceiver
    {
        bool m_bandwidthCalDateUpdated;
        DateTime m_date;
        const double NoiseCutoff = 0.5;
        const int MinimumPoints = 10;

        #region Internal Methods

        public Receiver(AbstractIVA iva) : base(iva)
        {
            m_bandwidthCalDateUpdated = true;
        }

	    /// <summary>
	    /// Reads or sets the center frequency of the receiver
	    /// </summary>
	    public override double Frequency_kHz
	    {
		    get
		    {
			    // The client reports frequency in Hz, and it is converted to kHz here.
			    return (double) (m_iva.Client.GetReceiverFrequency() / 1000.0);
		    }
		    set
		    {
			    // Rounds to whole Hz with Math.Round's default midpoint-to-even rule. For example,
			    // 100.0006 kHz is sent as 100001 Hz.
			    m_iva.Client.SetReceiverFrequency((UInt64) Math.Round((value * 1000.0)));
		    }
	    }

	    /// <summary>
	    /// Reads the current injection side of the receiver, and allows the injection side to be changed
	    /// </summary>
	    public override LOInjectionSide InjectionSide
	    {
		    get
		    {
			    // Converted through byte, so the two enums must share numeric values.
			    return (LOInjectionSide) ((byte) m_iva.Client.GetReceiverLOInjectionSide());
		    }
		    set
		    {
			    m_iva.Client.SetReceiverLOInjectionSide((ProtoMan.LOInjectionSide) ((byte) value));
		    }
	    }

        /// <summary>
        /// Reads or sets the IF Filter Offset Frequency of the receiver
        /// </summary>
        public override float IFFilterOffset_kHz
        {
            get { return m_iva.Client.GetReceiverIFFilterFreqOffset(); }
            set { m_iva.Client.SetReceiverIFFilterFreqOffset(value); }
        }

	    /// <summary>
	    /// Gets the IF Bandwidth measurement of the receiver filter
	    /// </summary>
	    /// <remarks>Only available after a calibration has been peformed</remarks>
	    public override float IFBandwidth_kHz
	    {
		    get
		    {
			    return m_iva.Client.GetIFBW();
		    }
            set
            {
                m_iva.Client.SetIFBW(value);
            }
        }

	    /// <summary>
	    /// Gets the 3 dB width of the IF Filter.
	    /// </summary>
	    /// <remarks>Only available after a calibration has been peformed</remarks>
	    public override float HalfPowerBandwidth_kHz
	    {
		    get
		    {
			    return m_iva.Client.GetHPBW();
		    }
            set
            {
                m_iva.Client.SetHPBW(value);
            }
        }

        /// <summary>
        /// Reads or sets the date of the bandwidth calibration
        /// </summary>
        public override DateTime BandwidthCalDate
        {
            get
            {
                // The date is cached after the first read, and the cache is cleared by the setter.
                if (m_bandwidthCalDateUpdated)
                {
                    ProtoMan.DateTimeT data = m_iva.Client.GetBandwidthCalDate();
                    // A year of 0 means no calibration date is stored. 2000-01-01 is written to
                    // the device and then read back.
                    if (data.Year == 0)
                    {
                        this.BandwidthCalDate = new DateTime(2000, 1, 1, 0, 0, 0);
                        data = m_iva.Client.GetBandwidthCalDate();
                    }

                    // The stored fields are interpreted as UTC. The setter writes the components
                    // as given, without converting the value's Kind.
                    m_date = new DateTime((int)data.Year, (int)data.Month, (int)data.Day, (int)data.Hour, (int)data.Minute, (int)data.Second, DateTimeKind.Utc);
                    m_bandwidthCalDateUpdated = false;
                }
                return m_date;
            }

            set
            {
                // The narrowing casts fit any valid DateTime; Year at most 9999 fits in a ushort.
                ProtoMan.DateTimeT datetime = new ProtoMan.DateTimeT() { Year = (ushort)value.Year, Month = (byte)value.Month, Day = (byte)value.Day, Hour = (byte)value.Hour, Minute = (byte)value.Minute, Second = (byte)value.Second };
                m_iva.Client.SetBandwidthCalDate(datetime);
                m_bandwidthCalDateUpdated = true;
            }
        }

        /// <summary>
        /// Estimates the IF filter centre offset from channel 0 of the sweep. Powers are normalised
        /// to the peak, and a quadratic is fitted to the points at or above half the peak, widened
        /// by up to two points on each side. The vertex, -c1/(2·c2), is the offset. For example,
        /// gain = 1 - 0.01(x-3)² has coefficients 0.91, 0.06, -0.01, which gives 3 kHz.
        /// </summary>
        public static double CalculateIFFilterOffset(SweepData sweepData, double freq_kHz)
        {
            // leastSquaresPolyFit calculator
            LeastSquaresPolyFit leastSquaresPolyFit = new LeastSquaresPolyFit();

            var maxPower_mW = sweepData.RawADCValues.Select(element => element[0]).Max();

            // Filter gains normalized to 1.0 (linear)
            var filterGains = new LeastSquaresPolyFit.FilterRejection[sweepData.Frequencies_kHz.Count];

            for (int i = 0; i < sweepData.Frequencies_kHz.Count; i++)
            {
                filterGains[i].FreqOffset_kHz = sweepData.Frequencies_kHz[i] - freq_kHz;
                // A maximum of 0 gives NaN or infinite values for every point.
                filterGains[i].Rejection = sweepData.RawADCValues[i][0] / maxPower_mW;
            }

            int startIndex = -1;
            int stopIndex = filterGains.Length;

            for (int i = 0; i < filterGains.Length; i++)
            {
                var filterGain = filterGains[i];

                if (filterGain.Rejection >= NoiseCutoff && startIndex == -1)
                {
                    startIndex = i;
                }

                if (filterGain.Rejection >= NoiseCutoff)
                {
                    stopIndex = i;
                }
            }

            // If the first above-cutoff point is at index 0, there is no skirt to its left and the
            // method throws. If no point is above the cutoff, startIndex stays -1 and the method
            // also throws.
            if (startIndex >= 2)
            {
                startIndex -= 2;
            }
            else if (startIndex >= 1)
            {
                startIndex -= 1;
            }
            else
            {
                throw new ArgumentException("Unable to characterise IF filter frequency response.  Try increasing LO sweep bandwidth.", "idxStart");
            }

            // Similarly, if the last above-cutoff point is the final sample, the method throws.
            if (stopIndex <= filterGains.Length - 3)
            {
                stopIndex += 2;
            }
            else if (stopIndex <= filterGains.Length - 2)
            {
                stopIndex += 1;
            }
            else
            {
                throw new ArgumentException("Unable to characterise IF filter frequency response.  Try increasing LO sweep bandwidth.", "idxStop");
            }

            // The window is inclusive. For example, start 3 and stop 14 give 12 points. Fewer than
            // MinimumPoints (10) throws.
            var leastSquarePoints = new LeastSquaresPolyFit.FilterRejection[(stopIndex - startIndex) + 1];
            if (leastSquarePoints.Length < MinimumPoints)
            {
                throw new ArgumentException("Insufficient points for accurate calculation.");
            }

            int idx = 0;
            for (int i = startIndex; i <= stopIndex; i++)
            {
                leastSquarePoints[idx] = filterGains[i];
                idx += 1;
            }
            var leastSquaresPolyFitCalculation = leastSquaresPolyFit.CalculateLeastSquaresPolyFit(leastSquarePoints);

            double iFFilterCenterFrequencyOffset = -leastSquaresPolyFitCalculation[1] / (2.0 * leastSquaresPolyFitCalculation[2]);
            return iFFilterCenterFrequencyOffset;
        }

        public static bool IsOdd(int value)
        {
            return value % 2 != 0;
        }

        /// <summary>
        /// Integrates the channel 0 response within 20 dB of the power at freq_kHz using Simpson's
        /// rule. If no sweep frequency equals freq_kHz exactly, 0 dBm is used as the reference.
        /// Repeated sweep frequencies make Dictionary.Add throw.
        /// </summary>
        public static double CalculateIFBandwidth(SweepData sweepData, double freq_kHz)
        {
            var maxPower_dBm = sweepData.Powers_dBm.Select(element => element[0]).Max();

            // Filter gains in dB
            var filterGains = new FilterGain[sweepData.Frequencies_kHz.Count];

            // search for main lobe
            double powerAtCenter_dBm = 0;
            for (int i = 0; i < sweepData.Frequencies_kHz.Count; i++)
            {
                if (sweepData.Frequencies_kHz[i] == freq_kHz)
                {
                    powerAtCenter_dBm = sweepData.Powers_dBm[i][0];
                }
            }

            // find lobe edges
            Dictionary<double, double> filterResponses_dBm = new Dictionary<double, double>();
            Dictionary<double, double> filterResponses_mW = new Dictionary<double, double>();

            for (int i = 0; i < sweepData.Frequencies_kHz.Count; i++)
            {
                double rejection_dB = sweepData.Powers_dBm[i][0] - powerAtCenter_dBm;
                double rejection_mW = Math.Pow(10.0, rejection_dB / 10.0);

                double freqOffset = sweepData.Frequencies_kHz[i] - freq_kHz;

                if (rejection_dB >= -20.0)
                {
                    filterResponses_dBm.Add(freqOffset, rejection_dB);
                    filterResponses_mW.Add(freqOffset, rejection_mW);
                }
            }

            //-------------------------------------------------------------------
            // Check for even or odd number of calulation points.  If we
            // have 13 points in the modified filter response, we will have
            // decreased from 15 points with Java. How does this alter the
            // calculation? Forcing a always odd number of points seems
            // to make for a much more accurate IBW calculation, removing
            // any offset bias in the measurement.
            //------------------------------------------------------------------

            var bwCalcResponse_mW = filterResponses_mW;

            // Simpson's rule needs an odd number of points. With an even count, the lower of the
            // two end points is dropped.
            if (IsOdd(bwCalcResponse_mW.Count) == false)
            {
                if (bwCalcResponse_mW.First().Value < bwCalcResponse_mW.Last().Value)
                {
                    bwCalcResponse_mW.Remove(bwCalcResponse_mW.First().Key);
                }
                else
                {
                    bwCalcResponse_mW.Remove(bwCalcResponse_mW.Last().Key);
                }
            }

            foreach (var p in bwCalcResponse_mW)
            {
                System.Diagnostics.Debug.Print("Freq Offset (kHz): {0}, Power mW: {1}", p.Key, p.Value);
            }

            //-------------------------------------------------------------------
            // The below calculation seems to be accurate "most" of the time.
            // There are still a couple of cases where the calculation seems
            // to miss, but for all practical purposes, if a detected noise
            // spike is removed from the measurement we are double checking
            // reasonableness by viewing the offset from the saved value in
            // the report.
            // ------------------------------------------------------------------

            int center_Idx = (bwCalcResponse_mW.Count - 1) / 2;
            double bandwidth_mW = 0;
            // Applies weights 1, 4, 1 over each pair of intervals and divides by 3, with no
            // sample-spacing factor. For example, five points all equal to 1 give (6 + 6) / 3 = 4.
            // Fewer than three points give 0.
            for (int interval = 1; interval <= center_Idx; interval++)
            {
                bandwidth_mW += bwCalcResponse_mW.Values.ElementAt((2 * interval) - 2) + 4 * bwCalcResponse_mW.Values.ElementAt((2 * interval) - 1) + bwCalcResponse_mW.Values.ElementAt((2 * interval));
            }
            bandwidth_mW *= (1 / 3.0);

            return bandwidth_mW;
        }

        public static double CalculateHPBW(SweepData sweepData, double freq_kHz)
        {
            // Integer division already truncates, so Round has no effect. With 11 points, indices
            // 0 to 4 form the left side and the rest form the right side.
            int center_Idx = (int)Math.Round((double)(sweepData.Powers_dBm.Count / 2));
            double powerAtCenter_dBm = 0;

            // search for main lobe
            for (int i = 0; i < sweepData.Frequencies_kHz.Count; i++)
            {
                if (sweepData.Frequencies_kHz[i] == freq_kHz)
                {
                    powerAtCenter_dBm = sweepData.Powers_dBm[i][0];
                }
            }

            // separate into left and right side filter responses
            Dictionary<double, double> leftFilterResponses_dBm = new Dictionary<double, double>();
            Dictionary<double, double> rightFilterResponses_dBm = new Dictionary<double, double>();

            for (int i = 0; i < sweepData.Frequencies_kHz.Count; i++)
            {
                double rejection_dB = sweepData.Powers_dBm[i][0] - powerAtCenter_dBm;

                if (i < center_Idx)
                {
                    // Keyed by absolute frequency, so the result is a width in kHz between the two
                    // crossings.
                    leftFilterResponses_dBm.Add(sweepData.Frequencies_kHz[i], rejection_dB);
                }
                else
                {
                    rightFilterResponses_dBm.Add(sweepData.Frequencies_kHz[i], rejection_dB);
                }
            }

            // interpolate left and right 3 dB Cross Points
            double xp_left_kHz = ComplexMath.Interpolate(-3.0103, leftFilterResponses_dBm.Values.ToList(), leftFilterResponses_dBm.Keys.ToList());
            double xp_right_kHz = ComplexMath.Interpolate(-3.0103, rightFilterResponses_dBm.Values.Reverse().ToList(), rightFilterResponses_dBm.Keys.Reverse().ToList());

            // calculate hpbw
            double hpbw = xp_right_kHz - xp_left_kHz;

            return hpbw;
        }

        #endregion

        private struct FilterGain
        {
            public double FreqOffset_kHz;
            public double Gain_dB;
        }

        private struct FilterRejection
        {
            public double FreqOffset_kHz;
            public double Rejection;
        }
    }
}
