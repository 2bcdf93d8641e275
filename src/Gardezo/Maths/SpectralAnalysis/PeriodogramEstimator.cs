using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Maths.CLAPACKDotNet;
using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>
    /// The periodogram distance estimator implements a heuristically derived residual-based range profile algorithm that
    /// gives the approximate locations of up to <c>MaxFaults</c> discrete faults on a uniform transmission line as well
    /// as the relative amplitudes of the faults.  This object must be instantiated with a <c>Settings</c> object and the
    /// <c>GetRangeProfile</c> method called with the necessary VNA data to return the <c>Results</c> object.
    /// </summary>
    public class PeriodogramEstimator
    {
        /// <summary>
        /// The algorithm settings, which must be set before <c>GetRangeProfile</c> is called.
        /// </summary>
        public PeriodogramEstimatorSettings Settings;

        /// <summary>
        /// The algorithm results, which are obtained by calling <c>GetRangeProfile</c>.
        /// </summary>
        public PeriodogramEstimatorResults Results;

        #region Constructors

        /// <summary>
        /// Constructor #1 for the Periodogram spectral estimator.  This instance accepts data from an imaginary/complex-valued transfer
        /// function with the specified velocity factor.  The algorithm defaults to a 50 Ohm nominal impedance.
        /// </summary>
        /// <param name="dataType">The input data format (only <c>DataType.RectC</c> is required for this constructor).</param>
        /// <param name="velocityFactor">The nominal velocity factor of the transmission line under test.</param>
        public PeriodogramEstimator(DataType dataType, double velocityFactor)
        {
            // Each constructor creates fresh settings, so every setting not passed in keeps its
            // field default (Chebyshev window, zero-pad factor 10, 40 dB).
            Settings = new PeriodogramEstimatorSettings();
            // An empty result stands in until GetRangeProfile runs; its ZeroPadFactor getter
            // throws while NumPts is 0.
            Results = new PeriodogramEstimatorResults(0);
            Settings.MeasDataType = dataType;
            // Zo stays at its 50 Ohm default in this overload.
            Settings.VelocityFactor = velocityFactor;
        }

        /// <summary>
        /// Constructor #2 for the Periodogram spectral estimator.  This instance accepts any data format, but both velocity factor and
        /// nominal impedance must be specified.
        /// </summary>
        /// <param name="dataType">The input data format.</param>
        /// <param name="velocityFactor">The nominal velocity factor of the transmission line under test.</param>
        /// <param name="zo">The nominal impedance of the transmission line.</param>
        public PeriodogramEstimator(DataType dataType, double velocityFactor, double zo)
        {
            // VERY IMPORTANT NOTE:  If additional settings are added to the settings class, make sure you put a line here to set it
            // to its CORRECT DEFAULT VALUE!   Otherwise, the settings will be GARBAGE and the algorithm will fail.
            Settings = new PeriodogramEstimatorSettings();
            Results = new PeriodogramEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.Zo = zo;
        }

        /// <summary>
        /// Constructor #3 for the Periodogram spectral estimator:  Accepts all input parameters (but defines an invalid data type to
        /// specify that we want to use the complex input data vector.
        /// </summary>
        /// <param name="dataType">The input data format.</param>
        /// <param name="velocityFactor">The nominal velocity factor of the transmission line under test.</param>
        /// <param name="zo">The nominal impedance of the transmission line.</param>
        /// <param name="window">The fourier window function to apply to the input data.</param>
        /// <param name="padFactor">The zero-padding factor to apply to the input data
        /// (grossly influences the output resolution).</param>
        public PeriodogramEstimator(DataType dataType, double velocityFactor, double zo,
                                        WindowFunction window, int padFactor)
        {
            // VERY IMPORTANT NOTE:  If additional settings are added to the settings class, make sure you put a line here to set it
            // to its CORRECT DEFAULT VALUE!   Otherwise, the settings will be GARBAGE and the algorithm will fail.
            Settings = new PeriodogramEstimatorSettings();
            Results = new PeriodogramEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.Zo = zo;
            Settings.Window = window;
            Settings.ZeroPadFactor = padFactor;
        }
        #endregion

        #region Method Overloads to Support Inputs by Source

        /// <summary>
        /// Overload #1
        /// Computes a periodogram of a uniformly-spaced cable sweep and determines the locations of the cable's top "maxFaults" faults.  
        /// All distances are presented in meters relative to distance zero at the near end of the cable.
        /// </summary>
        /// <param name="data">The complex impedance/reflectance keyed by the frequency points at which data samples were taken
        /// ("sweep points"; must be increasing and must have a constant spacing between them).</param>
        /// <param name="maxDist_m">The maximum distance in meters over which to compute the periodogram (optional parameter).</param>
        /// <returns>An instance of the <c>PeriodogramEstimatorResults</c> class containing true and residual periodogram
        /// points, fault peaks, periodogram peaks, and all input parameters for documentation purposes.</returns>
        public PeriodogramEstimatorResults GetRangeProfile(SortedDictionary<double, ComplexNumber> data, double? maxDist_m = null)
        {
            // A SortedDictionary enumerates its keys in ascending order, so the frequencies arrive
            // sorted and line up index by index with the values.
            return GetRangeProfile(new List<double>(data.Keys), new ComplexMatrix(data.Values), maxDist_m);
        }

        /// <summary>
        /// Overload #2
        /// Computes a periodogram of a uniformly-spaced cable sweep and determines the locations of the cable's top "maxFaults" faults.  
        /// All distances are presented in meters relative to distance zero at the near end of the cable.
        /// </summary>
        /// <param name="freq_kHz">The frequency points at which data samples were taken ("sweep points"; must be increasing
        /// and must have a constant spacing between them).</param>
        /// <param name="logMag">Input magnitude data in units determined by the dataType parameter to the constructor.</param>
        /// <param name="phase_deg">Input phase data in units determined by the dataType parameter to the constructor</param>
        /// <param name="maxDist_m">The maximum distance in meters over which to compute the periodogram (optional parameter).</param>
        /// <returns>An instance of the <c>PeriodogramEstimatorResults</c> class containing true and residual periodogram
        /// points, fault peaks, periodogram peaks, and all input parameters for documentation purposes.</returns>
        public PeriodogramEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<double> logMag, IList<double> phase_deg,
                                                            double? maxDist_m = null)
        {
            // Every array must be the same length so each frequency has one magnitude and one
            // phase.
            if (freq_kHz.Count != logMag.Count || freq_kHz.Count != phase_deg.Count)
                throw new ArgumentException("Input arrays are of unequal length.");
            ComplexMatrix dSweep = new ComplexMatrix(freq_kHz.Count, 1);
            for (int i = 0; i < freq_kHz.Count; i++)
                dSweep[i, 0] = EstimatorUtils.ToComplex(Settings.MeasDataType, Settings.Zo, logMag[i], phase_deg[i]);
            return GetRangeProfile(freq_kHz, dSweep, maxDist_m);
        }

        /// <summary>
        /// Overload #3
        /// Computes a periodogram of a uniformly-spaced cable sweep and determines the locations of the cable's top "maxFaults" faults.  
        /// All distances are presented in meters relative to distance zero at the near end of the cable.
        /// </summary>
        /// <param name="freq_kHz">The frequency points at which data samples were taken ("sweep points"; must be increasing
        /// and must have a constant spacing between them).</param>
        /// <param name="vCplx">The complex impedance/reflectance at each sweep point (must of equal length to the "freq" argument).</param>
        /// <param name="maxDist_m">The maximum distance in meters over which to compute the periodogram (optional parameter).</param>
        /// <returns>An instance of the <c>PeriodogramEstimatorResults</c> class containing true and residual periodogram
        /// points, fault peaks, periodogram peaks, and all input parameters for documentation purposes.</returns>
        public PeriodogramEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<ComplexNumber> vCplx, double? maxDist_m = null)
        {
            if (freq_kHz.Count != vCplx.Count)
                throw new ArgumentException("Input arrays are of unequal length.");
            return GetRangeProfile(freq_kHz, new ComplexMatrix(vCplx), maxDist_m);
        }

        #endregion

        #region Core Algorithm

        /// <summary>
        /// Core Algorithm:  Computes a periodogram of a uniformly-spaced cable sweep and determines the locations of the 
        /// cable's top "maxFaults" faults.  
        /// All distances are presented in meters relative to distance zero at the near end of the cable.
        /// </summary>
        /// <param name="freq_kHz">The frequency points at which data samples were taken ("sweep points"; must be increasing
        /// and must have a constant spacing between them).</param>
        /// <param name="inputSequence">A one-column matrix containing the cable sweep data to be transformed.</param>
        /// <param name="maxDist_m">The maximum distance in meters over which to compute the periodogram (optional parameter).</param>
        /// <returns>An instance of the PeriodogramEstimatorResults class containing periodogram peaks and results.</returns>
        PeriodogramEstimatorResults GetRangeProfile(IList<double> freq_kHz, ComplexMatrix inputSequence, double? maxDist_m)
        {
            ComplexMatrix Y;
            int M;
            int factor_N;                                           // Zero-padding factor (applied only when a window is used)
            int N = freq_kHz.Count;
            // At least two points are needed for a nonzero bandwidth and for the N - 1 divisors in
            // the windows.
            if (N < 2)
                throw new ArgumentException("Insufficient number of points in sweep.  Minimum permissible number of points is 2.");
            // Going to consolidate the following constant to save processing time.
            double BW_MHz = (freq_kHz[N - 1] - freq_kHz[0]) / 1000;
            // Checks only the first and last frequency; even spacing in between is assumed, not
            // checked.
            if (BW_MHz <= 0)
                throw new ArgumentException("Input arrays must be arranged in increasing order of frequency.");
            // Window functions will need the data (N) length to calculate the correctly-sized window for each point.
            WindowFunction window = Settings.Window;
            // The window functions scale inputSequence in place, so the caller's matrix is changed
            // when this overload is given it directly.
            switch (window)
            {
                case WindowFunction.RECTANGULAR:        // Include all rectangular windows (standard, none) in this case.
                case WindowFunction.NONE:               // (Although none is explicitly set not to pad with zeroes.)
                    break;
                case WindowFunction.HAMMING:
                    Hamming(inputSequence);
                    break;
                case WindowFunction.HANN:
                    Hann(inputSequence);
                    break;
                case WindowFunction.BLACKMAN:
                    Blackman(inputSequence);
                    break;
                case WindowFunction.CHEBYSHEV:
                    Chebyshev(inputSequence);
                    break;
                default:
                    throw new SpectralAnalysisException("PeriodogramEstimator:  Unknown window function.");
            }
            // The FFT works more efficiently when dealing with power-of-2 number of points total.  Pass these additional zeroes into
            // the FFT routine via a double-length vector containing N zeroes.  This bit of maneuvering doubles the effective resolution
            // of the final power spectrum.
            if (Settings.Window == WindowFunction.NONE)
                factor_N = 1;
            else
                factor_N = Settings.ZeroPadFactor;

            // Now perform the FFT (each "row" in the output here is a sample at a given distance; our user, ergo, must scale
            // the distance axis with the number of points returned by the algorithm.  Note that the fft uses the default
            // number of threads allowed at the moment to maximize performance.
            Y = ComplexMatrixMath.FFT(inputSequence, factor_N, ComplexMatrixMath.FFTDirection.IFFT);
            // M counts the padded output rows, so the range bins below are spaced by the padded
            // length rather than by N.
            M = Y.NumRows;              // Number of points in the FFT result (total number of points given the zeroes added)

            // Calculate the points arrays including true and reflected points.  Generate parallel arrays for distance and perodogram
            // reading so that we can do our peak search.  Also calculate the PEAK fault distances at this time:  Arguments are Nq, the
            // Nyquist-sampled number of points (2 * the actual number of points in the sweep - 1), the nominal velocity factor, and
            // the frequency step in MHz.

            Results = new PeriodogramEstimatorResults(M);
            Results.MeasDataType = Settings.MeasDataType;
            Results.Zo = Settings.Zo;
            Results.ZeroPadFactor = factor_N;
            Results.VelocityFactor = Settings.VelocityFactor;
            Results.SweepBandwidth_MHz = BW_MHz;

            // Keyed by distance. Because i rises monotonically, each distance is distinct and no
            // entry is overwritten.
            Dictionary<double, ComplexNumber> resultPoints = new Dictionary<double, ComplexNumber>(M);
            for (int i = 0; i < M; i++)
            {
                // Bin distance = i * (150 * VF / BW_MHz) * (N - 1) / M. For example, with VF 0.66,
                // a 100 MHz bandwidth, N = 101 and M = 1010, each bin is 0.99 * 100 / 1010, about
                // 0.098 m.
                double distance = Convert.ToDouble(i) * (150.0 * Settings.VelocityFactor / BW_MHz) * Convert.ToDouble(N - 1) / 
                    Convert.ToDouble(M);
                resultPoints[distance] = Y[i, 0];
                // If the user asks us to quit early because he is only concerned with a portion of the cable (efficiency!)
                // break out when we hit this distance.
                if (maxDist_m != null && distance >= maxDist_m)
                    break;
            }
            // When the loop stops early, fewer than M points are stored; ExtractPeriodogramPeaks
            // reads NumPts and Points from Results.
            Results.ComplexPoints = resultPoints;

            // Generate the peak arrays (all peaks and the nominal peaks) so we can wrap them into the output struct and return them.
            ExtractPeriodogramPeaks();
            return Results;
        }

        #endregion

        #region Window Functions

        /// <summary>
        /// Applies a Hamming window to the input sweep data.
        /// </summary>
        /// <param name="Data">The input frequency domain data.</param>
        // NOTE:  This only works with complex data at the moment!!
        void Hamming(ComplexMatrix Data)
        {
            int N = Data.NumRows;
            double PI = Math.PI;
            double k = 0.54;    // Scaling parameter
            for (int i = 0; i < N; i++)
                Data[i, 0] = Data[i, 0] * ((k - (1 - k) * Math.Cos(2 * PI * Convert.ToDouble(i) / Convert.ToDouble(N - 1))) / k);
        }

        /// <summary>
        /// Applies a Hann window to the input sweep data.
        /// </summary>
        /// <param name="Data">The input frequency domain data.</param>
        // NOTE:  This only works with complex data at the moment!!
        void Hann(ComplexMatrix Data)
        {
            int N = Data.NumRows;
            double PI = Math.PI;
            double k = 0.5;    // Scaling parameter
            for (int i = 0; i < N; i++)
                Data[i, 0] = Data[i, 0] * ((k - k * Math.Cos(2 * PI * Convert.ToDouble(i) / Convert.ToDouble(N - 1))) / k);
        }

        /// <summary>
        /// Applies a Blackman window to the input sweep data.
        /// </summary>
        /// <param name="Data">The input frequency domain data.</param>
        // NOTE:  This only works with complex data at the moment!!
        void Blackman(ComplexMatrix Data)
        {
            int N = Data.NumRows;
            double PI = Math.PI;
            double a = 0.42;    // Scaling parameter
            for (int i = 0; i < N; i++)
                Data[i, 0] = Data[i, 0] * ((a - 0.5 * Math.Cos(2 * PI * Convert.ToDouble(i) / Convert.ToDouble(N - 1)) +
                    0.08 * Math.Cos(4 * PI * Convert.ToDouble(i) / Convert.ToDouble(N - 1))) / a);
        }

        /// <summary>
        /// Applies a Chebyshev window to the input sweep data.
        /// </summary>
        /// <param name="data">The input frequency domain data.</param>
        void Chebyshev(ComplexMatrix data)
        {
            int N = data.NumRows;
            int N_less_one = N - 1;
            double x0;
            double Loss = Settings.SidelobeSuppression;
            double exponent = Loss / 20;
            // x0 = cosh(acosh(10^(dB/20)) / (N - 1)). At 40 dB, 10^2 = 100 sets the ripple ratio.
            // N = 2 is the smallest size that avoids division by zero.
            x0 = Math.Cosh(ComplexMath.ArcCosh(Math.Pow(10, exponent)) / Convert.ToDouble(N_less_one));
            // Now we have all the information we need to calculate the window in the frequency domain.  Go.
            // First, the "normalized" frequency-domain vector "x."
            double[] x = new double[N_less_one];
            for (int i = 0; i < N_less_one; i++)
                x[i] = Math.Abs(x0 * Math.Cos(Math.PI * Convert.ToDouble(i) / Convert.ToDouble(N_less_one)));
            // Now we can revert to the time domain to obtain the actual window function.
            ComplexMatrix w = new ComplexMatrix(N_less_one, 1);
            for (int i = 0; i < N_less_one; i++)
            {
                // Beyond |x| = 1, acos is undefined, so the Chebyshev polynomial is evaluated
                // through cosh/acosh there.
                if (Math.Abs(x[i]) > 1)
                    w[i, 0] = ComplexMath.GetNumber( Math.Pow(-1.0, Convert.ToDouble(i)) * 
                        Math.Cosh(Convert.ToDouble(N_less_one) * ComplexMath.ArcCosh(x[i])), 0 );
                else
                    w[i, 0] = ComplexMath.GetNumber( Math.Pow(-1.0, Convert.ToDouble(i)) *
                        Math.Cos(Convert.ToDouble(N_less_one) * Math.Acos(x[i])), 0 );
            }
            // For an even number of points, flip the sign of the trailing part of the sequence, leaving the last
            // position in the array out of the flip (otherwise part of the range profile aliases back to the beginning).
            if (N % 2 == 0)
            {
                    // For even N, entries from N/2 up to index N - 2 have their sign flipped. For
                    // example, with N = 8 the flip covers indices 4 to 6.
                    int s32Index = N / 2 - 1;	
                    int flipStart = N - s32Index - 1;
                    for ( int n = flipStart; n < N_less_one; n++ )
                        w[n, 0] *= -1;					
            }

            // Transform back to the frequency domain
            ComplexMatrix Wj = ComplexMatrixMath.FourierMatrix(N_less_one, 1, ComplexMatrixMath.FFTDirection.FFT) * w;

            // Only the real part of the transform is used for the window.
            double[] wRealJ = new double[N];
            for (int i = 0; i < N_less_one; i++)
                wRealJ[i] = Wj[i, 0].Real;
            // Halving the first coefficient and copying it to the last slot makes the two ends of
            // the window equal.
            wRealJ[0] /= 2.0;
            wRealJ[N - 1] = wRealJ[0];
            // For right now, put back in the old method -- seems to be working best.
            double ScaleFactorHAMMING = 4.0;
            // The search for the largest value skips both end points, which are handled
            // separately.
            double max = wRealJ[1];
            for (int j = 2; j < N - 1; j++)
            {
                if (wRealJ[j] > max)
                    max = wRealJ[j];
            }
            // The end values are capped at a quarter of the interior maximum.
            if (wRealJ[0] > max / ScaleFactorHAMMING)
            {
                wRealJ[0] = max / ScaleFactorHAMMING;
                wRealJ[N - 1] = wRealJ[0];
            }
            // Proceed with the scaling.  Compute the area:
            double area = 0.0;
            for (int j = 0; j < N; j++)
                area += wRealJ[j];
            // Normalize the function to the area.
            for (int a = 0; a < N; a++)
                wRealJ[a] *= (Convert.ToDouble(N) / area);
            
            // Now we can finally apply the window function.
            for (int i = 0; i < N; i++)
                data[i, 0] *= wRealJ[i];
        }

        #endregion

        #region Support Functions

        /// <summary>
        /// Detects periodogram peaks and populates the <c>PeriodogramEstimatorResults</c> structure with the distance and magnitude
        /// values for each peak.
        /// </summary>
        void ExtractPeriodogramPeaks()
        {
            int peakCount, pos, neg;                            // positive and negative shifts for forward/rear finite differencing.
            double[] points = new double[Results.NumPts];
            double[] logmag = new double[Results.NumPts];
            double[] peak_dist, peak_mag;
            // Give ourselves some convenience variables, because computing the distance off the frequency each time would be abusive.
            double dist1, dist2, dist3, m1, m2, mp, mag1, mag2, mag3, c1, c2, c3;

            // Put the distance vectors in constant arrays for access thru Results later (so the user cannot change the results by
            // modifying his own outside of us).
            int index = 0;
            foreach (KeyValuePair<double, double> point in Results.Points)
            {
                points[index] = point.Key;
                logmag[index] = point.Value;
                index++;
            }

            // Now we can scan "points" and "logmag" for local maxima via the finite-differencing operation.
            peakCount = 0;
            // Go through the array of periodogram points to get the total number of peaks
            for (int i = 0; i < Results.NumPts; i++)
            {
                // The neighbours wrap around, so the first and last bins are compared with each
                // other. An edge bin can therefore count as a peak.
                neg = i - 1 < 0 ? Results.NumPts - 1 : i - 1;                // negative shift (rear finite differencing)
                pos = i + 1 > Results.NumPts - 1 ? 0 : i + 1;                // positive shift (forward finite differencing)
                // The rule >= on the left and < on the right counts a flat top once, at its last
                // equal sample.
                if ((logmag[i] - logmag[neg] >= 0) && (logmag[pos] - logmag[i] < 0))
                    peakCount++;                                // count the number of peaks
            }

            if (peakCount == 0)
                throw new SpectralAnalysisException("PeriodogramEstimator:  No peaks found.");

            // Counting first and filling second relies on both loops using the same rule; if one
            // test is changed, the other must be changed to match.
            peak_dist = new double[peakCount];
            peak_mag = new double[peakCount];

            // Put the peak points into the array
            {
                int index2 = 0;
                for (int i = 0; i < Results.NumPts; i++)
                {
                    neg = i - 1 < 0 ? Results.NumPts - 1 : i - 1;                // negative shift (rear finite differencing)
                    pos = i + 1 > Results.NumPts - 1 ? 0 : i + 1;                // positive shift (forward finite differencing)
                    if ((logmag[i] - logmag[neg] >= 0) && (logmag[pos] - logmag[i] < 0))
                    {
                        if (!Settings.InterpolatePeaks || i == 0 || i == Results.NumPts - 1)
                        {
                            // Note that we are not doing any interpolation between the points here.
                            peak_dist[index2] = points[i];    // get the distance value corresponding to the peak point
                            peak_mag[index2] = logmag[i];            // get the magnitude value corresponding to the peak point
                        }
                        else
                        {
                            // In the iterpolation scheme, first compute the values of the dependent and independent variables adjacent to the
                            // discrete peak.
                            dist1 = points[neg];
                            dist2 = points[i];
                            dist3 = points[pos];
                            mag1 = logmag[neg];
                            mag2 = logmag[i];
                            mag3 = logmag[pos];
                            // Now compute the association constants.
                            m1 = 2 * ((dist1 - dist2) / (dist3 - dist1));
                            m2 = 2 * ((dist3 - dist2) / (dist3 - dist1));
                            mp = m2 * m1 * (m2 - m1);
                            c1 = ((m2 * (mag2 - mag1)) + (m1 * (mag3 - mag2))) / mp;
                            c2 = ((m2 * m2 * (mag1 - mag2)) + (m1 * m1 * (mag2 - mag3))) / mp;
                            c3 = mag2;
                            // Now compute the interpolated values.
                            peak_dist[index2] = -1.0 * c2 / (2 * c1);
                            peak_mag[index2] = (c1 * Math.Pow(peak_dist[index2], 2)) + (c2 * peak_dist[index2]) + c3;
                            peak_dist[index2] = (peak_dist[index2] * (dist3 - dist1) / 2) + dist2;
                        }
                        index2++;
                    }
                }//end for i
                // SetPeaks receives the peaks in bin order, not sorted by magnitude.
                Results.SetPeaks(peak_dist, peak_mag);
            }
        }
        #endregion
    }// end class PeriodogramEstimator
}
