using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>
    /// Comprises all necessary algorithm settings for the Modified Covariance spectral estimation algorithm.
    /// </summary>
    public class ModifiedCovarianceEstimatorSettings
    {
        /// <summary>
        /// Kept as a plain setting; nothing in this class checks MaxInputLength against the
        /// ExtrapolationFactor or any input length.
        /// </summary>
        int m_maxInputLength = 200;
        DataType m_measDataType;
        /// <summary>
        /// m_vf starts at zero, which the VelocityFactor setter would refuse, so it must be set
        /// before SetOptimalZeroPadFactor gives a usable result.
        /// </summary>
        double m_vf, m_zo = 50.0;
        double m_sVDThreshold = 0.5;
        int m_maxFaults = 15;
        bool m_sVDNoiseReduction = true;
        /// <summary>
        /// Defaults to 0, the lowest order the setter accepts; the setter has no upper bound.
        /// </summary>
        int m_filterOrder;
        double m_extrapolationFactor = 5;
        WindowFunction m_window = WindowFunction.CHEBYSHEV;
        int m_zeroPadFactor = 5;
        double m_sidelobeSuppression = 40;
        int m_pointsPerSidelobe = 7;
        bool m_saveDebugInfo, m_interpolatePeaks;

        /// <summary>
        /// Specifies the form of the VNA measurement input data (magnitude format and frequency units for the 
        /// <c>GetRangeProfile</c> methods.)
        /// </summary>
        public DataType MeasDataType
        {
            get { return m_measDataType; }
            set { m_measDataType = value; }
        }

        /// <summary>
        /// Specifies the maximum number of points allowable in the input sweep.  Note that the maximum length of the input
        /// array excluding the extrapolation region is <c>MaxInputLength</c>/<c>ExtrapolationFactor</c>.  The default value is 
        /// 200.
        /// </summary>
        public int MaxInputLength
        {
            get { return m_maxInputLength; }
            set
            {
                m_maxInputLength = value;
            }
        }

        /// <summary>
        /// The cable velocity factor under test.  Must be between 0 and 1.
        /// </summary>
        public double VelocityFactor
        {
            get { return m_vf; }
            set
            {
                if (value <= 0 || value > 1)
                    throw new ArgumentException("Invalid velocity factor.", "m_vf");
                m_vf = value;
            }
        }

        /// <summary>
        /// The VNA/DUT nominal impedance (50 Ohms default).
        /// </summary>
        public double Zo
        {
            get { return m_zo; }
            set
            {
                if (value <= 0)
                    throw new ArgumentException("Invalid system impedance.", "m_Zo");
                m_zo = value;
            }
        }

        /// <summary>
        /// Sets the threshold to be used in performing singular value decomposition.
        /// </summary>
        public double SVDThreshold
        {
            get { return m_sVDThreshold; }
            set
            {
                if (value < 0 || value > 1)
                    throw new ArgumentException("Invalid SVD threshold.", "m_SVDThreshold");
                m_sVDThreshold = value;
            }
        }

        /// <summary>
        /// Specifies whether to use SVD to reduce measurement noise (and reduce false positives).
        /// </summary>
        public bool SVDNoiseReduction
        {
            get { return m_sVDNoiseReduction; }
            set { m_sVDNoiseReduction = value; }
        }

        /// <summary>
        /// Controls the maximum number of faults the algorithm can locate.  Legal values are integers
        /// greater than zero.
        /// </summary>
        public int MaxFaults
        {
            get { return m_maxFaults; }
            set
            {
                if (value <= 0)
                    throw new ArgumentException("Invalid MaxFaults value.", "m_MaxFaults");
                m_maxFaults = value;
            }
        }

        /// <summary>
        /// Controls the suppression of erroneously detected "ghost" faults.  Low-pass filter order should be adjusted for powers of N from 1 to 12, with high-impedance faults generally requiring a higher
        /// order filter, and short faults generally requiring a lower-order filter.  Legal values are integers from 0 to 12, inclusive.
        /// </summary>
        public int FilterOrder
        {
            get { return m_filterOrder; }
            set
            {
                // Only negative orders are rejected here.
                if (value < 0)
                    throw new ArgumentException("Invalid LP filter order.", "m_FilterOrder");
                m_filterOrder = value;
            }
        }

        /// <summary>
        /// The extrapolation factor eta.  Legal values are reals greater than one.  It is highly recommended that this value
        /// never be set below four with LP filtering.
        /// </summary>
        public double ExtrapolationFactor
        {
            get { return m_extrapolationFactor; }
            set
            {
                // Values below 1 are rejected, but exactly 1 is accepted.
                if (value < 1)
                    throw new ArgumentException("Invalid extrapolation factor.", "m_extrapolationFactor");  // Taken to an extreme, <4 can result in ghosts!
                m_extrapolationFactor = value;
            }
        }

        /// <summary>
        /// Specifies whether debug information is to be saved to disk during algorithm run-time.  CAUTION:  For long algorithm runs, the debug files can easily use a lot of storage space.
        /// </summary>
        public bool SaveDebugInfo
        {
            get { return m_saveDebugInfo; }
            set { m_saveDebugInfo = value; }
        }

        /// <summary>
        /// Selects the window function to be applied to the input sweep before performing zero-padding operations.  The default
        /// is the Chebyshev window (for a brief discussion regarding the relative merits of the available windows, see the comment in the
        /// <c>WindowFunction</c> enum definition in RadarUtils.cs).
        /// </summary>
        public WindowFunction Window
        {
            get { return m_window; }
            set { m_window = value; }
        }

        /// <summary>
        /// Controls the zero-padding factor to be applied to the input data before taking the FFT to recover resonant frequencies.
        /// The default value is 5.  Use the <c>SetOptimalZeroPadFactor</c> methods to obey the Nyquist criterion and provide
        /// enough resolution in the periodogram.
        /// </summary>
        public int ZeroPadFactor
        {
            get { return m_zeroPadFactor; }
            set
            {
                if (value <= 0)
                    throw new ArgumentException("Invalid zero-padding factor.", "m_ZeroPadFactor");
                m_zeroPadFactor = value;
            }
        }

        /// <summary>
        /// Controls the relative amplitude of the sidelobes in the periodogram to be discriminated against true faults, when applicable.
        /// The default is 40 dB.
        /// </summary>
        public double SidelobeSuppression
        {
            get { return m_sidelobeSuppression; }
            set
            {
                if (value <= 0)
                    throw new ArgumentException("Sidelobe suppression factor must be greater than zero.", "m_sidelobeSuppression");
                m_sidelobeSuppression = value;
            }
        }

        /// <summary>
        /// Provides a practical means of specifying the desired resolution of the periodogram in units of how many points
        /// to span the mainlobe of the window function (at the sidelobe suppression level specified by 
        /// <c>m_sidelobeSuppression</c> (default is 40 dB).
        /// </summary>
        public int PointsPerSidelobe
        {
            get { return m_pointsPerSidelobe; }
            set
            {
                // At least 2 is required so that PointsPerSidelobe - 1, the floor used by
                // SetOptimalZeroPadFactor, is never below 1.
                if (value <= 1)
                    throw new ArgumentException("Number of points per sidelobe must be greater than one.", "m_pointsPerSidelobe");
                m_pointsPerSidelobe = value;
            }
        }

        /// <summary>
        /// Instructs the algorithm to apply a simple inverse-parabolic correction method to the discrete periodogram peaks
        /// in an attempt to "home in" a little more accurately on the true locations of the faults.
        /// </summary>
        public bool InterpolatePeaks
        {
            get { return m_interpolatePeaks; }
            set { m_interpolatePeaks = value; }
        }

        /// <summary>
        /// Sets an optimal zero-padding factor for the MCE based upon required minimum spectral resolution (i.e., equivalent
        /// range precision), spectral frequency data, and the extrapolation factor.  Note:  Due to faulty implementation, this method ignores the 
        /// value set by <c>ZeroPadFactor</c> if the <c>Window</c> is set to <c>WindowFunction.NONE</c> (hypothetical window).
        /// </summary>
        /// <param name="freq_kHz">The input frequency vector (in kHz; must be evenly spaced with data arranged in increasing
        /// order of frequency).</param>
        /// <param name="maxDistStep_m">The maximum desired range spacing capable of being resolved (in meters/step).</param>
        public void SetOptimalZeroPadFactor(IList<double> freq_kHz, double maxDistStep_m)
        {
            // Only the first two points set the step, so the frequencies are assumed evenly
            // spaced. Fewer than two elements throw from the indexer before the count check in the
            // overload is reached.
            SetOptimalZeroPadFactor(freq_kHz.Count, freq_kHz[1] - freq_kHz[0], maxDistStep_m);
        }

        /// <summary>
        /// Sets an optimal zero-padding factor for the MCE based upon required minimum spectral resolution (i.e., equivalent
        /// range precision), spectral frequency data, and the extrapolation factor.  Note:  Due to faulty implementation, this method ignores the 
        /// value set by <c>ZeroPadFactor</c> if the <c>Window</c> is set to <c>WindowFunction.NONE</c> (hypothetical window).
        /// </summary>
        /// <param name="numFreqs">The number of discrete frequency points in the input sweep (must be at least 2).</param>
        /// <param name="step_kHz">The frequency step (in kHz).</param>
        /// <param name="maxDistStep_m">The maximum desired range spacing capable of being resolved (in meters/step).</param>
        public void SetOptimalZeroPadFactor(int numFreqs, double step_kHz, double maxDistStep_m)
        {
            // The frequency step is never read here; only its sign and size matter, so one point
            // is rejected before the division below.
            if (numFreqs < 2)
                throw new ArgumentException("Number of frequencies must be greater than or equal to two.", "freq_kHz");
            double step_MHz = step_kHz / 1000;
            // A zero or negative step would make the factor infinite or negative, so equal or
            // descending frequencies are rejected.
            if (step_MHz <= 0)
                throw new ArgumentException("Frequency vector must be arranged in ascending order.", "freq_kHz");
            if (maxDistStep_m <= 0)
                throw new ArgumentException("Maximum distance step must be greater than zero.", "maxDistStep_m");
            // Worked example: with VelocityFactor 0.66, a 1000 kHz step (1 MHz) and a 0.5 m
            // maximum step, 150*0.66/(1*0.5) = 198; adding 1 gives 199, and dividing by 100 points
            // and an extrapolation factor of 5 gives about 0.398.
            double ZeroPadFactor = (1 + (150.0 * m_vf) / (step_MHz * maxDistStep_m)) / numFreqs / m_extrapolationFactor;
            // Apply the spectral resolution correction to make sure we can see all of the lobes in the window function
            // we chose.  (Note that due to the methodology employed in this algorithm, we should expect an artificial 
            // doubling of the main lobe, which actually aids in discriminating true faults from sidelobes.)
            int minZeroPadFactor = m_pointsPerSidelobe - 1;
            // The result is never below PointsPerSidelobe - 1, so the example above still yields 6
            // with the default of 7 points per sidelobe. The ceiling keeps any fractional
            // requirement from rounding down to too little padding.
            m_zeroPadFactor = Math.Max( (int) Math.Ceiling(ZeroPadFactor), minZeroPadFactor );
        }
        
    }
}
