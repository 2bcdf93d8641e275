using System;
using System.Linq;
using Mirotix.Platform.PIM;

namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>
    /// Provides access to all results from a run of the <c>PeriodogramEstimator</c> algorithm.  This algorithm does not
    /// have any algorithm-specific results at the moment, so the base class is used directly.
    /// </summary>
    public class PeriodogramEstimatorResults : EstimatorResults, IEstimatorResults
    {
        int m_zeroPadFactor;

        /// <summary>
        /// Constructor:  Instantiates a <c>PeriodogramEstimatorResults</c> structure.  Note that this call is usually
        /// made internally as part of a <c>PeriodogramEstimator</c> algorithm call.
        /// </summary>
        /// <param name="numPts">The number of points in the sweep being returned by a <c>PeriodogramEstimator</c> call.</param>
        public PeriodogramEstimatorResults(int numPts)
            : base(numPts)
        {
        }

        /// <summary>
        /// The zero-pad factor applied to the input data before processing.
        /// </summary>
        public int ZeroPadFactor
        {
            get
            {
                // Results built with zero points report "no results" here, including the
                // placeholder created by the estimator constructors.
                if (NumPts == 0)
                    throw new SpectralAnalysisException("PeriodogramEstimatorResults class:  No results available.");
                return m_zeroPadFactor;
            }

            internal set
            {
                // Only the estimator can set the value, and it always passes 1 or a ZeroPadFactor
                // the settings setter has already checked to be positive.
                if (value <= 0)
                    throw new ArgumentException("FourierEstimatorResults class: Zero pad factor must be greater than zero.",
                                                    "m_zeroPadFactor");
                m_zeroPadFactor = value;
            }
        }
    }
}
