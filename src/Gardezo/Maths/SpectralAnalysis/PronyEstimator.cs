/*
 * Estimates where faults sit along a line, and how strong they are, from a swept-frequency PIM or
 * return-loss measurement, using linear prediction (Prony's method). Every GetRangeProfile
 * overload ends in the IList<ComplexNumber> overload. That overload normalises the sweep and
 * stacks it into a data matrix. It then finds prediction coefficients by a rank-reduced SVD or by
 * direct least squares and factors them into poles. Pole phase becomes distance, pole magnitude
 * becomes attenuation, and a final least-squares fit gives each pole's complex amplitude. Settings
 * is read on every call, and Results is replaced by a new object each time, so an object returned
 * earlier is not changed by later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Gardezo.Maths.CLAPACKDotNet;

using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    public class PronyEstimator
    {
        /// <summary>
        /// Filled by the constructors and read on each GetRangeProfile call; callers may change it
        /// between calls.
        /// </summary>
        public PronyEstimatorSettings Settings;
        /// <summary>
        /// Starts as a zero-point results object whose public getters throw, and is replaced part
        /// way through each GetRangeProfile call.
        /// </summary>
        public PronyEstimatorResults Results;

        /// <summary>
        /// Leaves Zo, SVD noise reduction, threshold, MaxFaults and FilterOrder at the defaults in
        /// PronyEstimatorSettings; a velocity factor outside (0, 1] makes the settings setter throw
        /// here.
        /// </summary>
        public PronyEstimator(DataType dataType, double velocityFactor)
        {
            Settings = new PronyEstimatorSettings();
            Results = new PronyEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
        }

        public PronyEstimator(DataType dataType, double velocityFactor, bool saveDebugInfo)
        {
            Settings = new PronyEstimatorSettings();
            Results = new PronyEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.SaveDebugInfo = saveDebugInfo;
        }

        /// <summary>
        /// Each setting validates its own range, so a bad argument throws at construction rather
        /// than during estimation.
        /// </summary>
        public PronyEstimator(DataType dataType, double velocityFactor, bool sVDNoiseReduction, double sVDThreshold,
            int maxFaults, int filterOrder, double zo, bool saveDebugInfo)
        {
            Settings = new PronyEstimatorSettings();
            Results = new PronyEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.Zo = zo;
            Settings.SVDNoiseReduction = sVDNoiseReduction;
            Settings.SVDThreshold = sVDThreshold;
            Settings.MaxFaults = maxFaults;
            Settings.FilterOrder = filterOrder;
            Settings.SaveDebugInfo = saveDebugInfo;
        }

        /// <summary>
        /// Keys are frequencies in kHz; SortedDictionary supplies them in ascending order, which
        /// the bandwidth check downstream requires.
        /// </summary>
        public PronyEstimatorResults GetRangeProfile(SortedDictionary<double, ComplexNumber> data)
        {
            return GetRangeProfile(new List<double>(data.Keys), new List<ComplexNumber>(data.Values));
        }

        /// <summary>
        /// Each log-magnitude and phase pair is turned into a complex value using the data type and
        /// Zo, so all three lists must have the same count.
        /// </summary>
        public PronyEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<double> logMag, IList<double> phase_deg)
        {
            if (freq_kHz.Count != logMag.Count || freq_kHz.Count != phase_deg.Count)
            {
                throw new ArgumentException("Input arrays are of unequal length.");
            }

            ComplexNumber[] values = new ComplexNumber[freq_kHz.Count];

            for (int i = 0; i < freq_kHz.Count; i++)
            {
                values[i] = EstimatorUtils.ToComplex(Settings.MeasDataType, Settings.Zo, logMag[i], phase_deg[i]);
            }

            return GetRangeProfile(freq_kHz, values);
        }

        /// <summary>
        /// Requires equal counts, at least 4 points and a last frequency above the first; only the
        /// two end frequencies are compared. The input values are copied first, so scaling never
        /// touches the caller's list.
        /// </summary>
        public PronyEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<ComplexNumber> values)
        {
            IList<ComplexNumber> compValues = new List<ComplexNumber>(values);
            int numPts = freq_kHz.Count;
            // Span from first to last sample converted from kHz to MHz, e.g. 100000 to 200000 kHz
            // gives 100 MHz.
            double bandWidth_MHz = (freq_kHz[numPts - 1] - freq_kHz[0]) / 1000.0;

            if (numPts != compValues.Count)
            {
                throw new ArgumentException("Input arrays are of unequal length.");
            }

            if (numPts < 4)
            {
                throw new ArgumentException("Insufficient number of points in sweep.  Minimum permissible number of points is 4.");
            }

            if (bandWidth_MHz <= 0)
            {
                throw new ArgumentException("Input arrays must be arranged in increasing order of frequency.");
            }

            // Peak magnitude of the sweep; dividing by it gives the largest sample magnitude 1,
            // and the fitted amplitudes are multiplied back by it near the end.
            double magScale = 0;

            for (int i = 0; i < numPts; i++)
            {
                if ((ComplexMath.Mag(compValues[i])) > magScale)
                {
                    magScale = ComplexMath.Mag(compValues[i]);
                }
            }

            for (int i = 0; i < numPts; i++)
            {
                compValues[i] /= magScale;
            }

            // Carry out LP analysis
            int M;  // Order of LP filter
            int N;  // Number of rows in the first Hankel matrix

            // FilterOrder 0 selects half the point count minus one, e.g. 20 points give M = 9 and
            // N = 11; either choice is then capped at 100.
            if (Settings.FilterOrder == 0)
            {
                M = freq_kHz.Count / 2 - 1;
            }
            else
            {
                M = Settings.FilterOrder;
            }

            if (M > 100)
            {
                M = 100;
            }

            N = numPts - M;

            // Construct an Nx(M+1) Toeplitz matrix from input data
            ComplexMatrix H1a;

            // Row i holds x[M+i], x[M+i-1], ..., x[i], so each entry depends only on i-j and the
            // index M+i-j stays within 0..numPts-1.
            H1a = new ComplexMatrix(N, M + 1);

            for (int i = 0; i < N; i++)
            {
                for (int j = 0; j < (M + 1); j++)
                {
                    H1a[i, j] = compValues[M + i - j];
                }
            }

            ComplexMatrix H1b;

            // Conjugate of H1a times the order-(M+1) reflection matrix; it becomes the lower half
            // of YMat.
            H1b = CLAPACKDotNet.ComplexMatrixMath.ComplexConjugate(H1a) * CLAPACKDotNet.ComplexMatrixMath.ReflectionMatrix(M + 1);

            ComplexMatrix YMat;

            // H1a fills rows 0..N-1 and H1b rows N..2N-1, after which YMat is right-multiplied by
            // the same reflection matrix.
            YMat = new ComplexMatrix(2 * N, M + 1);

            for (int i = 0; i < N; i++)
            {
                for (int j = 0; j < M + 1; j++)
                {
                    YMat[i, j] = H1a[i, j];
                }
            }

            for (int i = N; i < 2 * N; i++)
            {
                for (int j = 0; j < M + 1; j++)
                {
                    YMat[i, j] = H1b[i - N, j];
                }
            }

            YMat = YMat * CLAPACKDotNet.ComplexMatrixMath.ReflectionMatrix(M + 1);

            int Nfaults;

            ComplexMatrix U, V, LRA;
            double[] Sigma, Sigmaorig;
            ComplexNumber[] lpccoeff;
            // Rank-reduced branch: the singular values set the fault count, YMat is replaced by
            // its rank-Nfaults approximation, and the coefficients come from the right singular
            // vectors beyond that rank.
            if (Settings.SVDNoiseReduction)
            {
                // Singular-value decomposition of Ymat
                CLAPACK.SingularValueDecomposition('A', YMat, out U, out Sigma, out V);

                // Save the original singular-values for debug purposes
                Sigmaorig = new double[Sigma.Length];

                // Copied because the second factorisation overwrites Sigma; this copy is what
                // Results and the debug output keep.
                for (int i = 0; i < Sigma.Length; i++)
                {
                    Sigmaorig[i] = Sigma[i];
                }

                // Get an estimate of the number of PIM faults
                Nfaults = GetNumberOfFaults(Sigmaorig, Settings.SVDThreshold);

                // A count of 0, or one above MaxFaults, aborts the estimate with a
                // SpectralAnalysisException before any coefficients are formed.
                if (Nfaults == 0)
                {
                    throw new SpectralAnalysisException("PronyEstimator:  No PIM/RL faults detected.  This suggests the DUT is either fault-free, or extremely noisy and/or unstable.  " +
                        "Use of SVDNoiseReduction is not recommended under these conditions.");
                }

                if (Nfaults > Settings.MaxFaults)
                {
                    throw new SpectralAnalysisException("PronyEstimator:  A very large number of PIM/RL faults has been detected, suggesting DUT is noisy or unstable.  " +
                        "Use of SVDNoiseReduction is not recommended under these conditions.");
                }

                // Compute low-rank approximation of YMat
                LRA = CLAPACK.LowRankApproximation(U, Sigma, V, Nfaults);

                // Second factorisation
                CLAPACK.SingularValueDecomposition('A', LRA, out U, out Sigma, out V);

                // V is conjugate-transposed before its last row and its columns Nfaults..M are
                // read below.
                V = CLAPACKDotNet.ComplexMatrixMath.ConjugateTranspose(V);

                ComplexNumber[] p = new ComplexNumber[M + 1];
                lpccoeff = new ComplexNumber[M + 1];

                double pnorm;
                // p[i] sums, over columns Nfaults..M, the conjugate of the last-row entry times
                // the row-i entry; pnorm sums Norm of those same last-row entries.
                for (int i = 0; i < (M + 1); i++)
                {
                    p[i] = ComplexMath.GetNumber(0.0, 0.0);
                    for (int j = Nfaults; j < (M + 1); j++)
                    {
                        p[i] = p[i] + ComplexMath.Conj(V[M, j]) * V[i, j];
                    }
                }

                pnorm = 0;
                for (int j = Nfaults; j < (M + 1); j++)
                {
                    pnorm = pnorm + ComplexMath.Norm(V[M, j]);
                }

                // Stored in reverse: lpccoeff[0] comes from p[M] and lpccoeff[M] from p[0].
                for (int i = 0; i < (M + 1); i++)
                {
                    lpccoeff[i] = p[M - i] / pnorm;
                }
            }
            else  // Use Direct Least-Squares Identification (DLI) algorithm
            {
                // Every pole is kept, so the fault count reported equals the filter order.
                Nfaults = M;      // Assume number of PIM/RL faults is same as filter order
                #region Release unneeded memory
                // The null assignments keep these locals definitely assigned for the shared code
                // below; a null Sigmaorig makes Results.SingularValueVect return null.
                U = null;
                V = null;
                Sigmaorig = null;
                Sigma = null;
                LRA = null;
                #endregion
                // Form partitioned matrices for DLI prediction
                ComplexMatrix H1x;
                ComplexMatrix H2x;

                // H1x takes every YMat column but the last, and H2x takes the negated last column,
                // so the solution gives M coefficients with the remaining one fixed at 1.
                H1x = new ComplexMatrix(YMat.NumRows, YMat.NumCols - 1);
                H2x = new ComplexMatrix(YMat.NumRows, 1);

                for (int i = 0; i < H1x.NumRows; i++)
                {
                    H2x[i, 0] = -YMat[i, YMat.NumCols - 1];

                    for (int j = 0; j < H1x.NumCols; j++)
                    {
                        H1x[i, j] = YMat[i, j];
                    }
                }

                // Compute least-squares solution to the over-determined system of linear equations H1x * A = H2x

                ComplexMatrix lpccoeffx = CLAPACK.SolveLinearLeastSquares(H1x, H2x, -1);

                lpccoeff = new ComplexNumber[M + 1];

                // Solution entries are reversed into lpccoeff[1..M]; e.g. for M = 3,
                // lpccoeff[1..3] = x[2], x[1], x[0], and lpccoeff[0] is set to 1.
                for (int i = 0; i < M; i++)
                {
                    lpccoeff[i + 1] = lpccoeffx[M - i - 1, 0];
                }

                lpccoeff[0] = ComplexMath.GetNumber(1.0, 0.0);
            }

            // Prepare results structure
            Results = new PronyEstimatorResults(M);
            // Results is sized by the filter order M, one attenuation slot per pole, which the
            // distance loop fills.
            Results.SingularValueVect = Sigmaorig;
            Results.MeasDataType = Settings.MeasDataType;
            Results.Zo = Settings.Zo;
            Results.FilterOrder = M;
            Results.NumFaults = Nfaults;
            Results.VelocityFactor = Settings.VelocityFactor;
            Results.SweepBandwidth_MHz = bandWidth_MHz;

            // Factor polynomial to get poles
            ComplexNumber[] PoleList = CLAPACK.FactorPolynomial(lpccoeff);

            // Sort pole list by phase in descending order of magnitude
            // (i.e.  -PI < phase <= +PI)
            SortPoleListByPhase(PoleList);

            // Compute range and attenuation parameters
            double[] DistVector = new double[M];

            // Phase is mapped into [-2π, 0), so distance is never negative, and ctf is the
            // round-trip delay in seconds. E.g. 101 points over 100 MHz with phase -π/2 give ctf =
            // 100·(π/2)/(2e6·π·100) = 2.5e-7 s, and distance 2.5e-7·3e8·vf/2 = 37.5·vf m.
            for (int i = 0; i < M; i++)
            {
                double dArg;              // Pole angle or phase in rads
                double ctf;               // Cut-off frequency of LP filter

                dArg = ComplexMath.Phase(PoleList[i]);

                if (dArg >= 0.0)
                {
                    dArg = dArg - 2 * Math.PI;
                }

                ctf = -(double)(freq_kHz.Count - 1) * dArg / (2E6 * Math.PI * bandWidth_MHz);
                DistVector[i] = ctf * 3E8 * Settings.VelocityFactor / 2.0;
                // Natural log of the pole magnitude divided by the sweep bandwidth in Hz; a pole
                // inside the unit circle gives a negative value.
                Results.SetAttenCoeff_Nepperm(i, Math.Log(ComplexMath.Mag(PoleList[i])) / (bandWidth_MHz * 1E6));
            }

            // Compute the estimated PIM or RL vs. frequency.  Form the Vandermonde matrix to solve
            // simultaneous linear equations
            ComplexMatrix P;

            // Dividing pole^j by its own magnitude keeps only the phase, so column k is
            // e^{i·j·arg(pole_k)} and attenuation does not enter the amplitude fit.
            P = new ComplexMatrix(numPts, M);

            for (int j = 0; j < numPts; j++)
            {
                for (int k = 0; k < M; k++)
                {
                    P[j, k] = ComplexMath.Pow(PoleList[k], Convert.ToDouble(j));
                    P[j, k] = P[j, k] / ComplexMath.Mag(P[j, k]);
                }
            }

            ComplexMatrix Y = new ComplexMatrix(numPts, 1);
            for (int i = 0; i < numPts; i++)
            {
                Y[i, 0] = compValues[i];
            }

            ComplexMatrix xx;

            // Least-squares amplitudes, one per pole, fitted to the normalised sweep.
            xx = CLAPACK.SolveLinearLeastSquares(P, Y, -1);

            Dictionary<double, ComplexNumber> Results_pts = new Dictionary<double, ComplexNumber>(xx.NumRows);

            for (int i = 0; i < xx.NumRows; i++)
            {
                // Undoes the peak normalisation before the level checks and storage.
                xx[i, 0] = xx[i, 0] * magScale;
                double magchk;
                // For PIM data the amplitude is converted to dBm through Zo and rejected above 20
                // dBm; for other data it is converted to dB and rejected above 5 dB.
                if (Settings.MeasDataType == DataType.PIM_VSWR)
                {
                    magchk = 10 * Math.Log10((ComplexMath.Norm(xx[i, 0])) * 1000.0 / (2.0 * Settings.Zo));
                    if (magchk > 20.0)
                    {
                        throw new SpectralAnalysisException("PronyEstimator:  Computed PIM level is extremely large!  " +
                            "(magchk = " + magchk.ToString("F4") + " dBm)\r\n" +
                            "Try one or more of the following suggestions:\r\n" +
                            "1. Turn off SVDNoiseReduction.\r\n" +
                            "2. Reduce frequency step size.\r\n" +
                            "3. Increase sweep bandwidth.\r\n");
                    }
                }
                else
                {
                    magchk = 20 * Math.Log10(ComplexMath.Mag(xx[i, 0]));
                    if (magchk > 5.0)
                    {
                        throw new SpectralAnalysisException("PronyEstimator:  Computed return loss is positive and extremely large!  " +
                            "(magchk = " + magchk.ToString("F4") + " dB)\r\n" +
                            "Try one or more of the following suggestions:\r\n" +
                            "1. Turn off SVDNoiseReduction.\r\n" +
                            "2. Reduce frequency step size.\r\n" +
                            "3. Increase sweep bandwidth.\r\n");
                    }
                }
                // Keyed by distance; two poles at the same distance leave only the later
                // amplitude.
                Results_pts[DistVector[i]] = xx[i, 0];
            }

            Results.ComplexPoints = Results_pts;

            // Files go into a Log folder next to the executing assembly and cover the sweep, the
            // intermediate matrices, the coefficients, the poles and the final profile.
            if (Settings.SaveDebugInfo)
            {
                string FullDataLogPath, s1;
                StringBuilder sb1 = new StringBuilder();

                FullDataLogPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Log");
                // Save the complex range profile spectrum
                s1 = @"Vcplx.dat";
                sb1 = new StringBuilder();

                for (int i = 0; i < freq_kHz.Count; i++)
                {
                    // Frequency in MHz and the de-normalised real and imaginary parts,
                    // tab-separated, in 16-digit exponent format.
                    sb1.Append(((freq_kHz[i] / 1000).ToString("E16") + "\t" + (compValues[i].Real * magScale).ToString("E16")
                        + "\t" + (compValues[i].Imag * magScale).ToString("E16") + "\r\n"));
                }

                FileUtils.SaveToFile(s1, FullDataLogPath, sb1);

                FileUtils.SaveToFile(@"Ymat1", FullDataLogPath, YMat);

                if (Settings.SVDNoiseReduction)
                {
                    s1 = @"sigma1.dat";
                    sb1 = new StringBuilder();

                    for (int i = 0; i < M + 1; i++)
                    {
                        sb1.Append(Sigmaorig[i].ToString("E16") + "\r\n");
                    }

                    FileUtils.SaveToFile(s1, FullDataLogPath, sb1);

                    FileUtils.SaveToFile(@"U1", FullDataLogPath, U);

                    FileUtils.SaveToFile(@"V1", FullDataLogPath, V);

                    FileUtils.SaveToFile(@"USVt", FullDataLogPath, LRA);

                    s1 = @"sigma2.dat";
                    sb1 = new StringBuilder();

                    if (Sigma != null)
                    {
                        for (int i = 0; i < M + 1; i++)
                        {
                            sb1.Append(Sigma[i].ToString("E16") + "\r\n");
                        }

                        FileUtils.SaveToFile(s1, FullDataLogPath, sb1);
                    }

                    FileUtils.SaveToFile(@"U2", FullDataLogPath, U);

                    FileUtils.SaveToFile(@"V2", FullDataLogPath, V);
                }

                FileUtils.SaveToFile(@"lpcoeffs.dat", FullDataLogPath, lpccoeff);

                FileUtils.SaveToFile(@"polelist.dat", FullDataLogPath, PoleList);

                FileUtils.SaveToFile(@"P", FullDataLogPath, P);

                s1 = @"PronyRangeProfile.dat";
                sb1 = new StringBuilder();
                int k = 0;
                // Each row is distance, the attenuation coefficient of index k and the point
                // value, where k counts Points in enumeration order.
                foreach (KeyValuePair<double, double> KV in Results.Points)
                {
                    string sTmp;
                    sTmp = KV.Key.ToString("E16");
                    sTmp = sTmp + "\t" + Results.GetAttenCoeff_Nepperm(k).ToString("E16");
                    sTmp = sTmp + "\t" + KV.Value.ToString("E16");
                    sb1.Append(sTmp + "\r\n");
                    k++;
                }

                FileUtils.SaveToFile(s1, FullDataLogPath, sb1);
            }

            // Peaks is given the same Points collection.
            Results.Peaks = Results.Points;

            return Results;
        }

        /// <summary>
        /// Scans the first two-thirds of the singular values (integer division) and returns the
        /// index after the last place where a value falls below SVDThreshold times its predecessor.
        /// E.g. 10, 8, 1, 0.9, 0.8, 0.7 with threshold 0.5 gives c = 4 and ratios 0.8, 0.125, 0.9,
        /// 0.89, so the result is 2. It returns 0 when no ratio qualifies, and i+1 always stays
        /// within the array.
        /// </summary>
        private int GetNumberOfFaults(double[] SingularValues, double SVDThreshold)
        {
            int nFaults = 0;
            int c;

            c = 2 * SingularValues.Length / 3;

            for (int i = 0; i < c; i++)
            {
                if ((SingularValues[i + 1] / SingularValues[i]) < SVDThreshold)
                {
                    nFaults = i + 1;
                }
            }

            return nFaults;
        }

        /// <summary>
        /// Non-negative phases are shifted down by 2π, giving the same [-2π, 0) mapping as the
        /// distance step, and the sort is descending, so poles come out in order of increasing
        /// distance. E.g. -0.5 sorts before 0.5 (which becomes -5.78), and phase 0 becomes -2π and
        /// sorts last.
        /// </summary>
        private void SortPoleListByPhase(ComplexNumber[] poleList)
        {
            Array.Sort(poleList, (ComplexNumber result1, ComplexNumber result2) =>
            {
                double phase1, phase2;

                phase1 = ComplexMath.Phase(result1);
                phase2 = ComplexMath.Phase(result2);

                if (phase1 >= 0.0)
                {
                    phase1 -= 2 * Math.PI;
                }

                if (phase2 >= 0.0)
                {
                    phase2 -= 2 * Math.PI;
                }

                return phase2.CompareTo(phase1);
            });
        }

    }
}
