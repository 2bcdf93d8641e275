/*
 * Holds the tuning values PronyEstimator reads on each GetRangeProfile call, and validates each
 * value on set so an out-of-range value throws ArgumentException at once. Defaults are Zo 50, SVD
 * noise reduction on with threshold 0.5, at most 15 faults, and filter order 0, which the
 * estimator treats as automatic. The velocity factor starts at 0, outside its accepted range, and
 * the estimator constructors always set it.
 */
using System;

using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    public class PronyEstimatorSettings
    {
        private DataType m_measDataType;
        private double m_vf;
        private double m_zo = 50.0;
        private double m_sVDThreshold = 0.5;    // Default threshold for SVD noise reduction
        private int m_maxFaults = 15;          // Maximum number of faults to detect
        /// <summary>
        /// 0 makes the estimator use half the point count minus one.
        /// </summary>
        private int m_filterOrder;              // Filter order
        private bool m_sVDNoiseReduction = true;
        private bool m_saveDebugInfo;           // Flag to save debug files

        public DataType MeasDataType
        {
            get
            {
                return m_measDataType;
            }
            set
            {
                m_measDataType = value;
            }
        }

        /// <summary>
        /// Must lie in (0, 1]; estimated distances scale linearly with it.
        /// </summary>
        public double VelocityFactor
        {
            get
            {
                return m_vf;
            }
            set
            {
                if (value <= 0.0 || value > 1.0)
                {
                    throw new ArgumentException("Invalid velocity factor.", "m_vf");
                }

                m_vf = value;
            }
        }

        public double Zo
        {
            get
            {
                return m_zo;
            }
            set
            {
                if (value <= 0.0)
                {
                    throw new ArgumentException("Invalid system impedance.", "m_Zo");
                }

                m_zo = value;
            }
        }

        /// <summary>
        /// Inclusive 0..1, compared against ratios of consecutive singular values, so raising it
        /// can only raise the fault count found.
        /// </summary>
        public double SVDThreshold
        {
            get
            {
                return m_sVDThreshold;
            }

            set
            {
                if (value < 0.0 || value > 1.0)
                {
                    throw new ArgumentException("Invalid SVD threshold.", "m_SVDThreshold");
                }

                m_sVDThreshold = value;
            }
        }

        public bool SVDNoiseReduction
        {
            get
            {
                return m_sVDNoiseReduction;
            }

            set
            {
                m_sVDNoiseReduction = value;
            }
        }

        /// <summary>
        /// Must be positive; the SVD branch throws when it finds more faults than this.
        /// </summary>
        public int MaxFaults
        {
            get 
            {
                return m_maxFaults;
            }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Invalid MaxFaults value.", "m_MaxFaults");
                }

                m_maxFaults = value;
            }
        }

        public int FilterOrder
        {
            get
            {
                return m_filterOrder;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Invalid LP filter order.", "m_FilterOrder");
                }

                m_filterOrder = value;
            }
        }

        public bool SaveDebugInfo
        {
            get
            {
                return m_saveDebugInfo;
            }
            set
            {
                m_saveDebugInfo = value;
            }
        }
    }
}
