using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using Mirotix.Platform;

using Gardezo.Maths.CLAPACKDotNet;

namespace Gardezo.Maths.SpectralAnalysis
{
	/// <summary>
	/// Extends a measured sweep by linear prediction, optionally denoised by SVD rank truncation,
	/// then hands the extended spectrum to a periodogram to get a sharper range profile.
	/// </summary>
	public class ModifiedCovarianceEstimator
	{
		public ModifiedCovarianceEstimatorSettings Settings;
		public ModifiedCovarianceEstimatorResults Results;

		public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor)
		{
			Settings = new ModifiedCovarianceEstimatorSettings();
			// Results start with zero points, so its guarded getters throw until GetRangeProfile
			// has run.
			Results = new ModifiedCovarianceEstimatorResults(0);

			Settings.MeasDataType = dataType;
			Settings.VelocityFactor = velocityFactor;
		}

		public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor, double extrapolationFactor)
		{
			Settings = new ModifiedCovarianceEstimatorSettings();
			Results = new ModifiedCovarianceEstimatorResults(0);

			Settings.MeasDataType = dataType;
			Settings.VelocityFactor = velocityFactor;
			Settings.ExtrapolationFactor = extrapolationFactor;
		}

		public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor, double extrapolationFactor, bool saveDebugInfo)
		{
			Settings = new ModifiedCovarianceEstimatorSettings();
			Results = new ModifiedCovarianceEstimatorResults(0);

			Settings.MeasDataType = dataType;
			Settings.VelocityFactor = velocityFactor;
			Settings.ExtrapolationFactor = extrapolationFactor;
			Settings.SaveDebugInfo = saveDebugInfo;
		}

		public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor, double extrapolationFactor, double zo, bool sVDNoiseReduction, double sVDThreshold, int maxFaults, int filterOrder, WindowFunction window, double sidelobeSuppression, int zeroPadFactor, bool saveDebugInfo)
		{
			Settings = new ModifiedCovarianceEstimatorSettings();
			Results = new ModifiedCovarianceEstimatorResults(0);

			Settings.MeasDataType = dataType;
			Settings.VelocityFactor = velocityFactor;
			Settings.ExtrapolationFactor = extrapolationFactor;
			Settings.Zo = zo;
			Settings.SVDNoiseReduction = sVDNoiseReduction;
			Settings.SVDThreshold = sVDThreshold;
			Settings.MaxFaults = maxFaults;
			Settings.FilterOrder = filterOrder;
			Settings.Window = window;
			Settings.SidelobeSuppression = sidelobeSuppression;
			Settings.ZeroPadFactor = zeroPadFactor;
			Settings.SaveDebugInfo = saveDebugInfo;
		}

		/// <summary>
		/// SortedDictionary enumerates keys in ascending order, which meets the
		/// increasing-frequency rule checked below.
		/// </summary>
		public ModifiedCovarianceEstimatorResults GetRangeProfile(SortedDictionary<double, ComplexNumber> data)
		{
			return GetRangeProfile(new List<double>(data.Keys), new List<ComplexNumber>(data.Values));
		}

		public ModifiedCovarianceEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<double> logMag, IList<double> phase_deg)
		{
			// Each magnitude/phase pair is converted using MeasDataType and Zo, so those settings
			// must be set before calling.
			if ((freq_kHz.Count != logMag.Count) || (freq_kHz.Count != phase_deg.Count))
				throw new ArgumentException("Input arrays are of unequal length.");

			ComplexNumber[] values = new ComplexNumber[freq_kHz.Count];
			for (int i = 0; i < freq_kHz.Count; i++)
			{
				values[i] = EstimatorUtils.ToComplex(Settings.MeasDataType, Settings.Zo, logMag[i], phase_deg[i]);
			}
			return GetRangeProfile(freq_kHz, values);
		}

		public ModifiedCovarianceEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<ComplexNumber> values)
		{
			//Working copy of the measured complex data
			IList<ComplexNumber> X = new List<ComplexNumber>(values);

			//Number of frequency points in the measurement sweep
			int N = freq_kHz.Count;

			//Sweep bandwidth (MHz)
			double SweepBW_MHz = (freq_kHz[N - 1] - freq_kHz[0]) / 1000.0;

			//Make sure frequency & data vectors are of equal length.
			if (N != X.Count)
				throw new ArgumentException("Input arrays are of unequal length.");
			//Only 4 points are required for the PIM implementation to function.
			//Below that and it is better to look at the data in the time domain.
			if (N < 4)
				throw new ArgumentException("Insufficient number of points in sweep.  Minimum permissible number of points is 4.");
			//Restrict the # of points to a maximum threshold set by Settings.MaxInputLength.
			if (N > Settings.MaxInputLength)
				throw new ArgumentException("Too many points in sweep.  Use MaxInputLength setting to adjust this.");
			// Also catches a descending sweep and one whose first and last frequencies are equal.
			if (SweepBW_MHz <= 0.0)
				throw new ArgumentException("Input arrays must be arranged in increasing order of frequency.");

			//------------
			//STAGE ONE:  PERFORM SINGULAR VALUE DECOMPOSITION FILTERING
			//------------
			double norm = 0.0;
			// If every sample is zero, norm stays 0 and the division below yields NaN throughout.
			for (int idx = 0; idx < N; idx++)
				if (ComplexMath.Mag(X[idx]) > norm)
					norm = ComplexMath.Mag(X[idx]);

			//Normalize our input in case numbers are extremely large or small.
			//Larger numbers result in garbage or numerical error
			for (int idx = 0; idx < N; idx++)
				X[idx] = X[idx] / norm;

			//Number of rows in the overdetermined system or filter order (user supplied)
			//Prediction error increases with number of rows in system, so it's best
			//to keep this value low
			int L;
			// With FilterOrder 0 the order follows the sweep length, e.g. 41 points gives L = 19,
			// then 22 rows by 20 columns.
			if (Settings.FilterOrder == 0)
				L = (freq_kHz.Count / 2) - 1;
			else
				L = Settings.FilterOrder;

			//Make sure L is not greater than some maximum threshold
			if (L > 100)
				L = 100;

			//Number of rows in matrix = (# of points) - L
			int rows = N - L;

			//Number of columns in matrix = L+1
			int columns = L + 1;

			//Set up matrix to solve linear least squares problem.
			//The toeplitz part of the matrix.
			ComplexMatrix tmpMat = new ComplexMatrix(rows, columns);
			// Row j holds X[L+j] down to X[j], newest sample first, so column 0 is the sample
			// being predicted.
			for (int j = 0; j < rows; j++)
				for (int k = 0; k < columns; k++)
					tmpMat[j, k] = X[L + j - k];

			//Solve the overdetermined linear system with a TLS estimate.
			ComplexMatrix T = tmpMat;
			// Conjugating and reversing the columns builds the backward-prediction rows; stacking
			// them under the forward rows is what makes this the modified covariance method.
			ComplexMatrix Tc = ComplexMatrixMath.ComplexConjugate(T) * ComplexMatrixMath.ReflectionMatrix(columns);

			ComplexMatrix H1 = new ComplexMatrix(2 * rows, columns);
			for (int j = 0; j < rows; j++)
				for (int k = 0; k < columns; k++)
					H1[j, k] = T[j, k];
			for (int j = rows; j < 2 * rows; j++)
				for (int k = 0; k < columns; k++)
					H1[j, k] = Tc[j - rows, k];
			// Reversing the columns again puts the oldest sample first and the predicted sample in
			// the last column, which the least-squares branch relies on when it splits off the
			// right-hand side.
			H1 *= ComplexMatrixMath.ReflectionMatrix(columns);

			ComplexMatrix u, v, H1approx;
			double[] singularValues, singularValuesWithoutNR = null;
			int numPoints;
			ComplexNumber[] result1, result2;

			if (Settings.SVDNoiseReduction)
			{
				// Every solution below is taken from the same H1, so it must be fully built before
				// either branch runs.
				CLAPACK.SingularValueDecomposition('A', H1, out u, out singularValues, out v);

				//Keep a copy of the singular values of the original matrix, since the
				//second decomposition below overwrites them.
				singularValuesWithoutNR = new double[singularValues.Length];
				for (int i = 0; i < singularValues.Length; i++)
					singularValuesWithoutNR[i] = singularValues[i];

				//Use the SingularValuesVector to estimate the number of faults in the DUT
				numPoints = GetNumberOfFaults(singularValuesWithoutNR, Settings.SVDThreshold);
				// Zero faults would leave no signal subspace and the low-rank approximation would
				// be empty, hence the hard stop.
				if (numPoints == 0)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  No PIM/RL faults detected.  This suggests the DUT is either fault-free, or extremely noisy and/or unstable.  " +
						"Use of SVDNoiseReduction is not recommended under these conditions.");
				else if (numPoints > Settings.MaxFaults)
					throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  A very large number of PIM/RL faults has been detected, suggesting DUT is noisy or unstable.  " +
						"Use of SVDNoiseReduction is not recommended under these conditions.");
				else
				{
					//Compute the low rank approximation for the matrix H1.
					H1approx = CLAPACK.LowRankApproximation(u, singularValues, v, numPoints);

					//Now, compute the SVD of the low rank approximation of matrix H1.
					CLAPACK.SingularValueDecomposition('A', H1approx, out u, out singularValues, out v);

					//v gets modified by CLAPACK.SingularValueDecomposition, therefore we need the hermetian transpose of v.
					v = ComplexMatrixMath.ConjugateTranspose(v);

					//At this point, we can look at the resulting high resolution spectral estimate to determine where the faults are.
					result1 = new ComplexNumber[columns];
					// Sums the noise-subspace right singular vectors (indices numPoints and up)
					// weighted by their last-row entries, giving a minimum-norm prediction
					// polynomial.
					result2 = new ComplexNumber[columns];
					for (int idx = 0; idx < columns; idx++)
					{
						result1[idx] = ComplexMath.GetNumber(0.0, 0.0);
						for (int k = numPoints; k < columns; k++)
							result1[idx] += ComplexMath.Conj(v[columns - 1, k]) * v[idx, k];
					}

					double norm2 = 0.0;
					// Norm is taken as the squared magnitude here, so norm2 is the energy of the
					// last row in the noise subspace, which scales the coefficient for the newest
					// sample to 1.
					for (int k = numPoints; k < columns; k++)
						norm2 += ComplexMath.Norm(v[columns - 1, k]);

					// The order is reversed so result2[0] belongs to the newest sample, matching
					// the layout that FactorPolynomial and PolesToCoeffs expect.
					for (int idx = 0; idx < columns; idx++)
						result2[idx] = result1[columns - idx - 1] / norm2;
				}
			}
			else
			{
				//I found that trying to estimate the number of faults if SVD noise reduction
				//is turned off isn't necessarily possible.  Better to just leave L alone.
				//This has the benefit of running faster too, since SVD is a computationally intensive
				//algorithm.
				numPoints = L;
				// These stay null so that the debug dump and the results know no SVD was run.
				H1approx = null;
				u = null;
				v = null;
				singularValues = null;
				singularValuesWithoutNR = null;

				ComplexMatrix Atrunc = new ComplexMatrix(H1.NumRows, H1.NumCols - 1);
				ComplexMatrix b = new ComplexMatrix(H1.NumRows, 1);
				for (int i = 0; i < Atrunc.NumRows; i++)
				{
					// The last column is moved to the right-hand side, fixing that coefficient at
					// 1; solving for the rest gives the ordinary least-squares LP filter.
					b[i, 0] = -H1[i, H1.NumCols - 1];
					for (int j = 0; j < Atrunc.NumCols; j++)
					{
						Atrunc[i, j] = H1[i, j];
					}
				}
				ComplexMatrix A_F = CLAPACK.SolveLinearLeastSquares(Atrunc, b, -1.0);
				result2 = new ComplexNumber[columns];
				for (int i = 0; i < columns - 1; i++)
				{
					// The solution is in oldest-first order, so it is reversed to put the lag-1
					// coefficient at index 1.
					result2[i + 1] = A_F[columns - i - 2, 0];
				}
				result2[0] = ComplexMath.GetNumber(1.0, 0.0);
			}
			//Factor polynomial into linear terms to extract the poles.
			ComplexNumber[] poleList = CLAPACK.FactorPolynomial(result2);

			//Reflect unstable poles.
			ReflectUnstablePoles(poleList);

			//Get LP coefficients.
			result2 = PolesToCoeffs(poleList);

			//-----------
			//STAGE 2:  EXTRAPOLATE THE ORIGINAL SPECTRUM
			//-----------
			int numPointsExtrap = Convert.ToInt32(Math.Truncate(((Settings.ExtrapolationFactor - 1.0) * Convert.ToDouble(N) / 2.0) + 0.50));

			int NExtrap = N + 2 * numPointsExtrap;
			double[] freqExtrap_kHz = new double[NExtrap];
			ComplexNumber[] Vcplx = new ComplexNumber[NExtrap];

			//Insert original spectral samples into Vcplx.
			for (int i = numPointsExtrap; i < numPointsExtrap + N; i++)
			{
				freqExtrap_kHz[i] = freq_kHz[i - numPointsExtrap];
				Vcplx[i] = X[i - numPointsExtrap];
			}

			//Determine frequency step size
			double stepSize = freq_kHz[1] - freq_kHz[0];

			//Define extrapolated frequencies which are at higher frequencies than the original sweep.
			for (int i = numPointsExtrap + N; i < 2 * numPointsExtrap + N; i++)
				freqExtrap_kHz[i] = freqExtrap_kHz[i - 1] + stepSize;

			//Define extrapolated frequencies which are at lower frequencies than the original sweep.
			for (int i = numPointsExtrap; i > 0; i--)
				freqExtrap_kHz[i - 1] = freqExtrap_kHz[i] - stepSize;

			//Perform extrapolation
			for (int i = numPointsExtrap + N; i < 2 * numPointsExtrap + N; i++)
				PredictOneStepForward(Vcplx, result2, i);
			// Runs downward so each new sample can draw on the later samples already filled in.
			for (int i = numPointsExtrap - 1; i >= 0; i--)
				PredictOneStepBackward(Vcplx, result2, i);

			//Scale the complex spectrum by the "norm" factor computed earlier.
			for (int i = 0; i < Vcplx.Length; i++)
				Vcplx[i] *= norm;

			//Now use the normal periodogram to get the enhanced resolution spectrum
			PeriodogramEstimator periodogram = new PeriodogramEstimator(this.Settings.MeasDataType,
				this.Settings.VelocityFactor, this.Settings.Zo, this.Settings.Window, this.Settings.ZeroPadFactor);
			// These are assigned after construction because that constructor does not take them.
			periodogram.Settings.SidelobeSuppression = this.Settings.SidelobeSuppression;

			periodogram.Settings.InterpolatePeaks = this.Settings.InterpolatePeaks;
			foreach (ComplexNumber cnum in Vcplx)
			{
				if (Settings.MeasDataType == DataType.PIM)
				{
					// Assuming the Zo-based power conversion, anything above 20 dBm from the
					// extended spectrum is treated as a diverged prediction rather than a
					// measurement.
					double pimLevel = 10.0 * Math.Log10((1000.0 * ComplexMath.Norm(cnum)) / 2.0 / Settings.Zo);
					if (pimLevel > 20)
					{
						throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  Computed PIM level is extremely large!  " +
							"(" + pimLevel.ToString("F4") + " dBm)\r\n" +
							"Try one or more of the following suggestions:\r\n" +
							"1. Turn off SVDNoiseReduction.\r\n" +
							"2. Reduce frequency step size.\r\n" +
							"3. Increase sweep bandwidth.\r\n");
					}
				}
				else
				{
					double returnLoss = 20.0 * Math.Log10(ComplexMath.Mag(cnum));
					if (returnLoss > 5)
					{
						throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  Computed return loss is positive and extremely large!  " +
							"(" + returnLoss.ToString("F4") + " dB)\r\n" +
							"Try one or more of the following suggestions:\r\n" +
							"1. Turn off SVDNoiseReduction.\r\n" +
							"2. Reduce frequency step size.\r\n" +
							"3. Increase sweep bandwidth.\r\n");
					}
				}
			}

			periodogram.GetRangeProfile(freqExtrap_kHz, Vcplx);

			//Save the results
			Results = new ModifiedCovarianceEstimatorResults(periodogram.Results.NumPts);
			Results.SaveExtrapolatedSpectrum(freqExtrap_kHz, Vcplx);
			Results.SingularValueVect = singularValuesWithoutNR;
			Results.MeasDataType = Settings.MeasDataType;
			Results.Zo = Settings.Zo;
			Results.FilterOrder = L;
			Results.NumFaults = numPoints;
			Results.VelocityFactor = Settings.VelocityFactor;
			Results.SweepBandwidth_MHz = SweepBW_MHz;
			Results.ZeroPadFactor = periodogram.Results.ZeroPadFactor;
			Results.ComplexPoints = periodogram.Results.ComplexPoints;
			Results.Peaks = periodogram.Results.Peaks;

			//Store results for debugging.
			if (Settings.SaveDebugInfo)
			{
				// Output is written to a Log folder next to the running assembly.
				string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Log");
				string filename = "Vcplx.dat";

				StringBuilder str = new StringBuilder();
				for (int i = 0; i < freq_kHz.Count; i++)
					str.Append(((freq_kHz[i]) / 1000.0).ToString("E16") + "\t" +
						(X[i].Real * norm).ToString("E16") + "\t" +
						(X[i].Imag * norm).ToString("E16") + "\r\n");
				FileUtils.SaveToFile(filename, path, str);

				filename = "VcplxExtrap.dat";
				str = new StringBuilder();
				for (int i = 0; i < freqExtrap_kHz.Length; i++)
					str.Append(freqExtrap_kHz[i].ToString("E16") + "\t" +
						Vcplx[i].Real.ToString("E16") + "\t" +
						Vcplx[i].Imag.ToString("E16") + "\r\n");
				FileUtils.SaveToFile(filename, path, str);

				// The debug dump for the original sweep multiplies by norm again to give back the
				// unnormalized input.
				FileUtils.SaveToFile("MCovDataMatrix1", path, H1);

				if (Settings.SVDNoiseReduction)
				{
					filename = "sigma1.dat";
					str = new StringBuilder();
					for (int i = 0; i < columns; i++)
					{
						str.Append(singularValuesWithoutNR[i].ToString("E16") + "\r\n");
					}
					FileUtils.SaveToFile(filename, path, str);
					FileUtils.SaveToFile("U1", path, u);
					FileUtils.SaveToFile("V1", path, v);
					FileUtils.SaveToFile("USVt", path, H1approx);

					if (Settings.SVDNoiseReduction)
					{
						filename = "sigma2.dat";
						str = new StringBuilder();
						for (int i = 0; i < columns; i++)
						{
							str.Append(singularValues[i].ToString("E16") + "\r\n");
						}
						FileUtils.SaveToFile(filename, path, str);
					}
					FileUtils.SaveToFile("U2", path, u);
					FileUtils.SaveToFile("V2", path, v);
				}
				FileUtils.SaveToFile("lpcoeffs.dat", path, result2);
				FileUtils.SaveToFile("polelist.dat", path, poleList);

				filename = "McovRangeProfile.dat";
				str = new StringBuilder();
				foreach (KeyValuePair<double, double> pt in Results.Points)
					str.Append(pt.Key.ToString("E16") + "\t" + pt.Value.ToString("E16") + "\r\n");
				FileUtils.SaveToFile(filename, path, str);
			}

			return Results;
		}

		//This method uses the knee detection algorithm from Lin et. al.
		//to estimate the number of faults based on the results of SVD.
		//The algorithm as presented in Lin et. al. has been augmented
		//by a threshold.
		private int GetNumberOfFaults(double[] SingularValues, double SVDThreshold)
		{
			int numPoints = 0;
			//The singular values decrease noticeably in the region occupied
			//by signal points between the first and 2/3 of the distribution.
			int tmp = (2 * SingularValues.Length) / 3;

			for (int idx = 0; idx < tmp; idx++)
			{
				// Reads index idx+1, which tmp keeps inside the array; the last drop below the
				// threshold wins, not the first. A zero singular value divides to NaN or infinity.
				if (SingularValues[idx + 1] / SingularValues[idx] < SVDThreshold)
					numPoints = idx + 1;
			}
			return numPoints;
		}

		//Reflects poles lying outside the unit circle back inside it.
		//Input:  ComplexNumber[M] contains the M filter poles, modified in place.
		private void ReflectUnstablePoles(ComplexNumber[] poleList)
		{
			double radius;

			for (int idx = 0; idx < poleList.Length; idx++)
			{
				radius = ComplexMath.Mag(poleList[idx]);
				// Moving a pole from z to 1/conj(z) keeps its angle and so its range, but brings
				// its magnitude inside the unit circle so extrapolation does not grow without
				// bound.
				if (radius > 1.0)
					poleList[idx] = poleList[idx] / Math.Pow(radius, 2);
			}
		}

		//Computes the coefficients of the filter from the poles.
		//Input:  ComplexNumber[M] contains the M filter poles.
		//Return value:  ComplexNumber[M+1] contains the M+1 filter coefficients.
		//Note: computation occurs in time domain.
		private ComplexNumber[] PolesToCoeffs(ComplexNumber[] poleList)
		{
			// Builds the product of (1 - p·x) one factor at a time; an empty pole list would fail
			// here on poleList[0].
			ComplexNumber[] result1 = new ComplexNumber[2];
			result1[0] = ComplexMath.GetNumber(1.0, 0.0); result1[1] = -poleList[0];
			ComplexNumber[] result2 = new ComplexNumber[2];
			result2[0] = ComplexMath.GetNumber(1.0, 0.0);

			for (int idx = 1; idx < poleList.Length; idx++)
			{
				result2[1] = -poleList[idx];
				result1 = MultiplyPolynomials(result2, result1);
			}
			return result1;
		}

		//Computes the product of two polynomials P1(x) and P2(x).
		//Input:  coeffVect1 contains the coefficients of P1(x).  (contains N entries)
		//        coeffVect2 contains the coefficients of P2(x).  (contains M entries)
		//Return value:  result contains the coefficients of P3(x) where P3(x) = P1(x)*P2(x).
		private ComplexNumber[] MultiplyPolynomials(ComplexNumber[] coeffVect1, ComplexNumber[] coeffVect2)
		{
			ComplexNumber[] result;

			ComplexNumber[] longestXfer, shortestXfer;

			if (coeffVect1.Length >= coeffVect2.Length)
			{
				longestXfer = coeffVect1;
				shortestXfer = coeffVect2;
			}
			else
			{
				longestXfer = coeffVect2;
				shortestXfer = coeffVect1;
			}

			//Construct the convolution matrix from the longest coefficient vector
			//Convolution matrix will have a column for each entry of the shortest
			//coefficient vector.  The longest vector is multiplied into each column
			//  offset by the index of that column.
			ComplexMatrix Hconv = new ComplexMatrix(longestXfer.Length + shortestXfer.Length - 1, shortestXfer.Length);
			ComplexMatrix V = new ComplexMatrix(shortestXfer.Length, 1);
			for (int j = 0; j < shortestXfer.Length; j++)
			{
				V[j, 0] = shortestXfer[j];
				for (int k = 0; k < longestXfer.Length; k++)
					Hconv[j + k, j] = longestXfer[k];
			}

			//Perform matrix-vector multiplication to get final coefficient vector
			ComplexMatrix Vnew = Hconv * V;

			//Transfer to results.
			result = new ComplexNumber[Vnew.NumRows];
			for (int idx = 0; idx < Vnew.NumRows; idx++)
				result[idx] = Vnew[idx, 0];

			return result;
		}

		//This method computes the extrapolated spectral sample at "idx" based on past samples
		//and the LP coefficients.
		private void PredictOneStepForward(ComplexNumber[] Vcplx, ComplexNumber[] LPcoeffs, int idx)
		{
			Vcplx[idx] = ComplexMath.GetNumber(0.0, 0.0);
			for (int p = 1; p < LPcoeffs.Length; p++)
			{
				// This needs LPcoeffs[0] to be 1 and Vcplx to already hold the LPcoeffs.Length-1
				// samples just before idx.
				Vcplx[idx] -= LPcoeffs[p] * Vcplx[idx - p];
			}
		}

		//This method computes the spectral sample at "idx" based on future samples
		//and the LP coefficients.  This is the reverse of applying the prediction
		//filter to a data sequence, effectively going backwards in time.  This is
		//useful since the prediction filter is bidirectional.
		private void PredictOneStepBackward(ComplexNumber[] Vcplx, ComplexNumber[] LPcoeffs, int idx)
		{
			Vcplx[idx] = ComplexMath.GetNumber(0.0, 0.0);
			for (int p = 1; p < LPcoeffs.Length; p++)
			{
				// Backward prediction uses conjugated forward coefficients, which holds for the
				// symmetric forward/backward model fitted above.
				Vcplx[idx] -= ComplexMath.Conj(LPcoeffs[p]) * Vcplx[idx + p];
			}
		}
	}
}

//SVD NOISE REDUCTION REFERENCE:
//Xiumei Lin, Ching Wang, Yingqi Xie, Yuqi Guo, "Application of Singular Value Decomposition to LP-Based
//Signal Extrapolation", IEEE International Symposium on Circuits & Systems, 1998
//Chung M. Kuzminski and Hans J. Zwart, "The Kalman Predictor and Linear Prediction Methods for Pole Estimation",
//IEEE Transactions on Signal Processing, Volume 41, Number 5, May 1993.

//ONE STEP FORWARD/BACKWARD PREDICTION REFERENCE:
//Steven M. Kay, Modern Spectral Estimation, Theory and Application, Prentice Hall, 1988
