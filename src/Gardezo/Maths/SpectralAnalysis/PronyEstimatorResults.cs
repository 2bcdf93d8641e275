/*
 * Holds the outputs of one PronyEstimator run on top of the shared EstimatorResults base: singular
 * values from the SVD branch, one attenuation coefficient per pole, the fault count and the filter
 * order. An instance built with zero points is an empty placeholder whose public getters throw
 * SpectralAnalysisException. PronyEstimator starts with such a placeholder and replaces it with
 * one sized by the filter order. The setters are internal, so only this assembly fills the object.
 */
using System;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.Maths.SpectralAnalysis
{
    public class PronyEstimatorResults : EstimatorResults, IEstimatorResults
    {
        /// <summary>
        /// Only the SingularValueVect setter allocates this; it stays null after construction and
        /// when the direct least-squares branch passes null.
        /// </summary>
        private double[] m_singularValues;
        /// <summary>
        /// One entry per pole, allocated in the constructor when numPts is above zero.
        /// </summary>
        private double[] m_attenCoeff_Nepperm;
        private int m_numFaults;
        private int m_filterOrder;

        public PronyEstimatorResults(int numPts)
            : base(numPts)
        {
            // With zero points both arrays stay null, so SetAttenCoeff_Nepperm throws on an empty
            // result.
            if (numPts == 0)
            {
                m_singularValues = null;
                m_attenCoeff_Nepperm = null;
                return;
            }

            // Dimension other output arrays
            m_attenCoeff_Nepperm = new double[numPts];
            for (int i = 0; i < numPts; i++)
            {
                m_attenCoeff_Nepperm[i] = 0.0;
            }
        }

        /// <summary>
        /// Getter and setter both copy element by element, so the stored array is never shared with
        /// callers; null passes through as null.
        /// </summary>
        public double[] SingularValueVect
        {
            get
            {
                double[] sVVect;

                if (NumPts == 0)
                {
                    throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
                }

                if (m_singularValues == null)
                {
                    sVVect = null;
                }
                else
                {
                    sVVect = new double[m_singularValues.Length];
                    for (int i = 0; i < m_singularValues.Length; i++)
                    {
                        sVVect[i] = m_singularValues[i];
                    }
                }

                return sVVect;
            }
            internal set
            {
                if (value == null)
                {
                    m_singularValues = null;
                    return;
                }

                m_singularValues = new double[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    m_singularValues[i] = value[i];
                }
            }
        }

        public int NumFaults
        {
            get
            {
                if (NumPts == 0)
                {
                    throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
                }

                return m_numFaults;
            }
            // Negative counts are rejected; zero is allowed.
            internal set
            {
                if (value < 0)
                {
                    throw new ArgumentException("PronyEstimatorResults class: Number of faults cannot be less" +
                        " than zero.");
                }

                m_numFaults = value;
            }
        }

        public int FilterOrder
        {
            get
            {
                if (NumPts == 0)
                {
                    throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
                }

                return m_filterOrder;
            }
            internal set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Invalid LP filter order.", "m_FilterOrder");
                }

                m_filterOrder = value;
            }
        }

        /// <summary>
        /// An idx outside 0..numPts-1 throws IndexOutOfRangeException from the array itself.
        /// </summary>
        public double GetAttenCoeff_Nepperm(int idx)
        {
            if (NumPts == 0)
            {
                throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
            }

            return m_attenCoeff_Nepperm[idx];
        }

        internal void SetAttenCoeff_Nepperm(int idx, double attenCoeff_Nepperm)
        {
            if (m_attenCoeff_Nepperm == null)
            {
                throw new SpectralAnalysisException("PronyEstimatorResults class:  Attenuation coefficient array is" +
                    " uninitialised.");
            }

            m_attenCoeff_Nepperm[idx] = attenCoeff_Nepperm;
        }

        /// <summary>
        /// Checks only for a null array, not NumPts, and throws until SingularValueVect has been
        /// given a non-null array.
        /// </summary>
        public double GetSingularValue(int idx)
        {
            if (m_singularValues == null)
            {
                throw new SpectralAnalysisException("PronyEstimatorResults class:  No singular value results are" +
                    " available.");
            }

            return m_singularValues[idx];
        }

        /// <summary>
        /// Writes into the existing array only; it cannot allocate or resize it.
        /// </summary>
        internal void SetSingularValue(int idx, double singularValue)
        {
            if (m_singularValues == null)
            {
                throw new SpectralAnalysisException("PronyEstimatorResults class:  Singular value vector is" +
                    " uninitialised.");
            }

            m_singularValues[idx] = singularValue;
        }
    }
}
