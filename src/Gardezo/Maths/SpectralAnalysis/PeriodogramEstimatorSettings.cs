using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>
    /// Encompasses the settings used to control the periodogram spectral estimator.
    /// </summary>
    public class PeriodogramEstimatorSettings
    {
        DataType m_measDataType;
        /// <summary>
        /// As with the MCE settings, m_vf starts at zero and must be set before
        /// SetOptimalZeroPadFactor is used.
        /// </summary>
        double m_vf, m_zo = 50.0;
        WindowFunction m_window = WindowFunction.CHEBYSHEV;
        /// <summary>
        /// The default here is 10, compared with 5 in the modified covariance settings.
        /// </summary>
        int m_zeroPadFactor = 10;
        double m_sidelobeSuppression = 40;
        int m_pointsPerSidelobe = 7;
        bool m_interpolatePeaks;

        /// <summary>
        /// Specifies the form of the VNA measurement input data (magnitude format and frequency units for the 
        /// <c>GetRangeProfile</c> methods.
        /// </summary>
        public DataType MeasDataType
        {
            get { return m_measDataType; }
            set { m_measDataType = value; }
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
        /// Selects the window function to be applied to the input sweep before performing zero-padding operations.  The default
        /// is the Chebyshev window (for a brief discussion regarding the relative merits of the available windows, see the comment in the
        /// <c>WindowFunction</c> enum definition in RadarUtils.cs.  The rectangular window instruction disables windowing of the data
        /// set.
        /// </summary>
        public WindowFunction Window
        {
            get { return m_window; }
            set { m_window = value; }
        }

        /// <summary>
        /// Controls the zero-padding factor to be applied to the input data before taking the FFT to recover resonant frequencies.
        /// Use the <c>SetOptimalZeroPadFactor</c> methods to obey the Nyquist criterion and provide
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
        /// Sets an optimal zero-padding factor for the periodogram estimator based upon required minimum spectral resolution (i.e., equivalent
        /// range precision) and spectral frequency data.  Note:  Due to faulty implementation, this method ignores the 
        /// value set by <c>ZeroPadFactor</c> if the <c>Window</c> is set to <c>WindowFunction.NONE</c> (hypothetical window).
        /// </summary>
        /// <param name="freq_kHz">The input frequency vector (in kHz; must be evenly spaced with data arranged in increasing
        /// order of frequency).</param>
        /// <param name="maxDistStep_m">The maximum desired range spacing capable of being resolved (in meters/step).</param>
        public void SetOptimalZeroPadFactor(IList<double> freq_kHz, double maxDistStep_m)
        {
            // The step is taken from the first two points only. A list with fewer than two
            // elements throws from its indexer.
            SetOptimalZeroPadFactor(freq_kHz.Count, freq_kHz[1] - freq_kHz[0], maxDistStep_m);
        }

        /// <summary>
        /// Sets an optimal zero-padding factor for the peridogram estimator based upon required minimum spectral resolution (i.e., equivalent
        /// range precision) and spectral frequency data.  Note:  Due to faulty implementation, this method ignores the 
        /// value set by <c>ZeroPadFactor</c> if the <c>Window</c> is set to <c>WindowFunction.NONE</c> (hypothetical window).
        /// </summary>
        /// <param name="numFreqs">The number of discrete frequency points in the input sweep (must be at least 2).</param>
        /// <param name="step_kHz">The frequency step (in kHz).</param>
        /// <param name="maxDistStep_m">The maximum desired range spacing capable of being resolved (in meters/step).</param>
        public void SetOptimalZeroPadFactor(int numFreqs, double step_kHz, double maxDistStep_m)
        {
            if (numFreqs < 2)
                throw new ArgumentException("Number of frequencies must be greater than or equal to two.", "freq_kHz");
            double step_MHz = step_kHz / 1000;
            if (step_MHz <= 0)
                throw new ArgumentException("Frequency vector must be arranged in ascending order.", "freq_kHz");
            if (maxDistStep_m <= 0)
                throw new ArgumentException("Maximum distance step must be greater than zero.", "maxDistStep_m");
            // Same as the MCE version but without the extrapolation factor. With VelocityFactor
            // 0.66, a 1 MHz step, a 0.5 m maximum step and 100 points, the result is 199 / 100 =
            // 1.99, which rounds up to 2 before the floor below is applied.
            double ZeroPadFactor = (1 + (150.0 * m_vf) / (step_MHz * maxDistStep_m)) / numFreqs;
            // Apply the spectral resolution correction to make sure we can see all of the lobes in the window function
            // we chose.  (Note that due to the methodology employed in this algorithm, we should expect an artificial 
            // doubling of the main lobe, which actually aids in discriminating true faults from sidelobes.)
            int minZeroPadFactor = m_pointsPerSidelobe - 1;
            // With the default of 7 points per sidelobe the floor is 6, so the example above
            // yields 6.
            m_zeroPadFactor = Math.Max( (int) Math.Ceiling(ZeroPadFactor), minZeroPadFactor );
        }
    }
}
