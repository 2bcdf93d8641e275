/*
 * Holds the output of one modified covariance estimator run: the extrapolated frequency and
 * complex spectrum, the singular values from the noise-reduction step, the fault count, the filter
 * order and the zero-pad factor, alongside what the base results class keeps. GetRangeProfile
 * builds it with the periodogram's point count, then fills it through the internal setters and
 * SaveExtrapolatedSpectrum. Most getters throw while NumPts is zero, so an instance built with
 * zero points, as the estimator's constructors create, reports nothing. Arrays are copied element
 * by element both when stored and when returned.
 */
using System;

using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
	//Results from the modified covariance PIM/RL estimator algorithm.
	public class ModifiedCovarianceEstimatorResults : EstimatorResults, Mirotix.Platform.PIM.IEstimatorResults
	{
		/// <summary>
		/// Null when SVD noise reduction was off, since the estimator then passes null for the
		/// singular values.
		/// </summary>
		private double[] m_singularValues;
		private double[] m_freqExtrap_kHz;
		private ComplexNumber[] m_vcplxExtrap;
		private int m_numFaults;
		private int m_filterOrder;
		private int m_zeroPadFactor;

		public ModifiedCovarianceEstimatorResults(int numPts)
			: base(numPts)
		{
			// A zero-point instance is the estimator's placeholder before any run, so its
			// extrapolation storage stays unset and the getters that depend on it throw.
			if (numPts == 0)
			{
				m_singularValues = null;
				m_freqExtrap_kHz = null;
				m_vcplxExtrap = null;
			}
		}

		public double[] SingularValueVect
		{
			get
			{
				if (NumPts == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");

				double[] tmp;
				if (m_singularValues == null)
					tmp = null;
				else
				{
					tmp = new double[m_singularValues.Length];
					for (int i = 0; i < m_singularValues.Length; i++)
					{
						tmp[i] = m_singularValues[i];
					}
				}
				return tmp;
			}

			internal set
			{
				if (value == null)
					m_singularValues = null;
				else
				{
					m_singularValues = new double[value.Length];
					for (int i = 0; i < value.Length; i++)
					{
						m_singularValues[i] = value[i];
					}
				}
			}
		}

		public int NumFaults
		{
			get
			{
				if (NumPts == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
				return m_numFaults;
			}

			internal set
			{
				// When noise reduction is off, the estimator stores its filter order here rather
				// than a detected count.
				if (value < 0)
					throw new ArgumentException("ModifiedCovarianceEstimatorResults class: Number of faults cannot be less than zero.");
				m_numFaults = value;
			}
		}

		public int FilterOrder
		{
			get
			{
				if (NumPts == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
				return m_filterOrder;
			}

			internal set
			{
				if (value < 0)
					throw new ArgumentException("Invalid LP filter order.", "m_FilterOrder");
				m_filterOrder = value;
			}
		}

		public double ExtrapolationFactor
		{
			get
			{
				if (NumPts == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
				// Ratio of extrapolated to original bandwidth. It can differ slightly from the
				// requested setting because the estimator rounds the added points: 101 points at a
				// 100 kHz step span 10 MHz, and a factor of 2 adds 51 points per side, giving 203
				// points over 20.2 MHz, so this reports 2.02.
				return ExtrapolatedSweepBandwidth_MHz / this.SweepBandwidth_MHz;
			}
		}

		public int ZeroPadFactor
		{
			get
			{
				if (NumPts == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
				return m_zeroPadFactor;
			}

			internal set
			{
				if (value <= 0)
					throw new ArgumentException("PeriodogramEstimatorResults class: Zero pad factor must be greater than zero.", "m_zeroPadFactor");
				m_zeroPadFactor = value;
			}
		}

		public double ExtrapolatedSweepBandwidth_MHz
		{
			get
			{
				// Only the stored frequencies are checked here, not NumPts, so this works once
				// SaveExtrapolatedSpectrum has run.
				if (m_freqExtrap_kHz == null)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: Extrapolated frequency vector not assigned yet.");
				return (m_freqExtrap_kHz[m_freqExtrap_kHz.Length - 1] - m_freqExtrap_kHz[0]) / 1000.0;
			}
		}

		public double EnhancedResolution_m
		{
			get
			{
				if (NumPts == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
				// 150 is half the speed of light in metres times MHz, so this is
				// c·vf/(2·bandwidth). For example, vf 0.88 over 20 MHz gives 6.6 m.
				return 150.0 * this.m_vf / this.ExtrapolatedSweepBandwidth_MHz;
			}
		}

		public double EnhancedResolution_ft
		{
			get
			{
				if (NumPts == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
				return EnhancedResolution_m * 3.28083990;
			}
		}

		public double GetSingularValue(int idx)
		{
			if (m_singularValues == null)
				throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No singular value results are available.");
			// Only a null vector is checked, so an index outside the stored vector throws the
			// array's own exception.
			return m_singularValues[idx];
		}

		internal void SetSingularValue(int idx, double singularValue)
		{
			if (m_singularValues == null)
				throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  Singular value vector is uninitialised.");
			m_singularValues[idx] = singularValue;
		}

		public void GetExtrapolatedSpectrum(out double[] freqExtrap_kHz, out ComplexNumber[] vcplxExtrap)
		{
			if ((m_freqExtrap_kHz == null) || (m_vcplxExtrap == null))
				throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: No extrapolated frequency and/or signal results are available.");

			freqExtrap_kHz = new double[m_freqExtrap_kHz.Length];
			vcplxExtrap = new ComplexNumber[m_vcplxExtrap.Length];
			for (int i = 0; i < m_freqExtrap_kHz.Length; i++)
			{
				freqExtrap_kHz[i] = m_freqExtrap_kHz[i];
				vcplxExtrap[i] = m_vcplxExtrap[i];
			}
		}

		public void GetExtrapolatedSpectrum(out double[] freqExtrap_kHz, out double[] logMag, out double[] phaseDeg)
		{
			if ((m_freqExtrap_kHz == null) || (m_vcplxExtrap == null))
				throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: No extrapolated frequency and/or signal results are available.");

			freqExtrap_kHz = new double[m_freqExtrap_kHz.Length];
			logMag = new double[m_vcplxExtrap.Length];
			phaseDeg = new double[m_vcplxExtrap.Length];

			for (int i = 0; i < m_freqExtrap_kHz.Length; i++)
			{
				freqExtrap_kHz[i] = m_freqExtrap_kHz[i];
				// PIM samples become dBm from 1000·Norm/(2·Zo), and the other data types become dB
				// from 20·log10 of the magnitude, the same formulas the estimator uses for its
				// level checks.
				if (m_measDataType == Gardezo.Maths.SpectralAnalysis.DataType.PIM)
					logMag[i] = 10 * Math.Log10(1000.0 * ComplexMath.Norm(m_vcplxExtrap[i]) / 2.0 / this.m_zo);
				else
					logMag[i] = 20 * Math.Log10(ComplexMath.Mag(m_vcplxExtrap[i]));

				phaseDeg[i] = ComplexMath.Phase(m_vcplxExtrap[i]) * 180.0 / Math.PI;
			}
		}

		internal void SaveExtrapolatedSpectrum(double[] freqExtrap_kHz, ComplexNumber[] vcplxExtrap)
		{
			// The two vectors are stored index by index as pairs, so their lengths must match.
			if (freqExtrap_kHz.Length != vcplxExtrap.Length)
				throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: Extrapolated frequency & signal vectors must have equal lengths.");
			m_freqExtrap_kHz = new double[freqExtrap_kHz.Length];
			m_vcplxExtrap = new ComplexNumber[vcplxExtrap.Length];
			for (int i = 0; i < m_freqExtrap_kHz.Length; i++)
			{
				m_freqExtrap_kHz[i] = freqExtrap_kHz[i];
				m_vcplxExtrap[i] = vcplxExtrap[i];
			}
		}
	}
}
