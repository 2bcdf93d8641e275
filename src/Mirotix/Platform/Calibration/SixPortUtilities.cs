/*
 * Turns six-port detector powers into calibrated reflection coefficients. CalculateConstants
 * derives a SixPortConstants set from five calibration standards, each given as four port powers
 * in dBm plus a reflection coefficient. The fifth standard is the reference: the model is shifted
 * to its frame and shifted back afterwards. GetReflectionCoefficient and GetQCircles both start
 * from LinMag_Norm, the first three port powers as linear ratios to the fourth, and then apply
 * stored constants. Interpolate blends constant sets between calibration points, and
 * CalculateForwardPower derives a power scale factor from a known true power.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mirotix.Platform.Calibration
{
    public class SixPortUtilities
    {
        /// <summary>
        /// A circle given by a complex centre and a radius; GetQCircles returns one per ratioed
        /// port.
        /// </summary>
        public class QCircle
        {
            public ComplexNumber Centre;
            public double Radius;
        }
        /// <summary>
        /// Converts the four dBm readings to linear power and divides each by its port's term: the
        /// Norm of 1 + A·refCo, further scaled by q for the first three ports. It sums these and
        /// returns the true linear power over that sum. powers_dBm needs at least four entries, and
        /// truePower_dBm = 0 makes the numerator 1.
        /// </summary>
        public static double CalculateForwardPower(SixPortConstants c, ComplexNumber refCo, double[] powers_dBm, double truePower_dBm)
        {
            double[] linMag = new double[4];

            for (int i = 0; i < 4; i++)
            {
                // For example, 10 dBm becomes 10, 0 dBm becomes 1 and −3 dBm becomes about 0.5.
                linMag[i] = Math.Pow(10.0, powers_dBm[i] / 10.0);
            }
            double tmp = ComplexMath.Norm(1.0 + c.A[3] * refCo);
            double fwdpwr = linMag[3] / tmp;

            for (int i = 0; i < 3; i++)
            {
                tmp = c.q[i] * ComplexMath.Norm(1.0 + c.A[i] * refCo);
                fwdpwr += linMag[i] / tmp;
            }

            return Math.Pow(10, (truePower_dBm / 10)) / fwdpwr;
        }
        /// <summary>
        /// Uses the same windowing and the same linear-or-quadratic choice as
        /// RefCalUtilities.Interpolate, applied to every field of SixPortConstants. The new
        /// object's double arrays and Kpwr start at zero, and the Lagrange sums build on that zero.
        /// </summary>
        public static SixPortConstants Interpolate(double xpt, IList<double> xv, IList<SixPortConstants> yv)
        {
            SixPortConstants yv_value = new SixPortConstants();
            double[] xx = new double[3];
            SixPortConstants[] yy = new SixPortConstants[3];

            int nd = xv.Count;
            int n = 2;  // Quadratic interpolation between three points
            if (nd == 1)
            {
                // In the three end cases the stored instance itself is returned, so any change to
                // the result also changes the matching entry of yv.
                yv_value = yv[0];
            }
            else if (xpt < xv[0]) // Linear range(extrapolate)
            {
                yv_value = yv[0];
            }
            else if (xpt >= xv[nd - 1]) // Linear range(extrapolate)	
            {
                yv_value = yv[nd - 1];
            }
            else
            {
                //Find the the points in xv to be used for the interpolation
                //Then do a quadratic interpolation	
                for (int i = 0; i < nd - 1; i++)
                {
                    if (xpt >= xv[i] && xpt < xv[i + 1])
                    {
                        if (i < nd - 2)
                        {
                            xx[0] = xv[i];
                            xx[1] = xv[i + 1];
                            xx[2] = xv[i + 2];
                            yy[0] = yv[i];
                            yy[1] = yv[i + 1];
                            yy[2] = yv[i + 2];
                        }
                        else if (i > 0)
                        {	// Last frequency interval, so use the last three points
                            xx[0] = xv[i - 1];
                            xx[1] = xv[i];
                            xx[2] = xv[i + 1];
                            yy[0] = yv[i - 1];
                            yy[1] = yv[i];
                            yy[2] = yv[i + 1];
                        }
                        // Uses a straight line when only two points exist or the spacing ratio
                        // lies outside 0.2 to 5. With nd == 2 the xx window was never filled, so
                        // that check must come first.
                        if (nd == 2 || Math.Abs((xx[2] - xx[1]) / (xx[1] - xx[0])) < 0.2 || Math.Abs((xx[2] - xx[1]) / (xx[1] - xx[0])) > 5.0)
                        {
                            double w = (xpt - xv[i]) / (xv[i + 1] - xv[i]);  // weighting factor

                            //Constant real coefficients
                            for (int j = 0; j < yv_value.F.Length; j++) { 
                                yv_value.F[j] = w * (yv[i + 1].F[j] - yv[i].F[j]) + yv[i].F[j];
                            }
                            for (int j = 0; j < yv_value.G.Length; j++) { 
                                yv_value.G[j] = w * (yv[i + 1].G[j] - yv[i].G[j]) + yv[i].G[j];
                            }
                            for (int j = 0; j < yv_value.H.Length; j++) { 
                                yv_value.H[j] = w * (yv[i + 1].H[j] - yv[i].H[j]) + yv[i].H[j];
                            }
                            for (int j = 0; j < yv_value.q.Length; j++) { 
                                yv_value.q[j] = w * (yv[i + 1].q[j] - yv[i].q[j]) + yv[i].q[j];
                            }
                            yv_value.Kpwr = w * (yv[i + 1].Kpwr - yv[i].Kpwr) + yv[i].Kpwr;

                            //Complex
                            for (int j = 0; j < yv_value.A.Length; j++) { 
                                yv_value.A[j] = w * (yv[i + 1].A[j] - yv[i].A[j]) + yv[i].A[j];
                            }
                            // The same weight also blends RhoRef, so the reference coefficient
                            // varies with x too.
                            yv_value.RhoRef = w * (yv[i + 1].RhoRef - yv[i].RhoRef) + yv[i].RhoRef;
                        }
                        else
                        {
                            // Each L is a real Lagrange weight. The three weights sum to 1, so
                            // three identical constant sets interpolate to the same values.
                            double L;
                            for (int I = 0; I <= n; I++)
                            {
                                L = 1;
                                for (int J = 0; J < I; J++)
                                {
                                    L *= (xpt - xx[J]) / (xx[I] - xx[J]);
                                }
                                for (int J = I + 1; J <= n; J++)
                                {
                                    L *= (xpt - xx[J]) / (xx[I] - xx[J]);
                                }

                                //Constant real coefficients
                                for (int j = 0; j < yv_value.F.Length; j++) { yv_value.F[j] += L * yy[I].F[j]; }
                                for (int j = 0; j < yv_value.G.Length; j++) { yv_value.G[j] += L * yy[I].G[j]; }
                                for (int j = 0; j < yv_value.H.Length; j++) { yv_value.H[j] += L * yy[I].H[j]; }
                                for (int j = 0; j < yv_value.q.Length; j++) { yv_value.q[j] += L * yy[I].q[j]; }
                                yv_value.Kpwr += L * yy[I].Kpwr;

                                // Complex coefficients
                                ComplexNumber LL = new ComplexNumber(L, 0.0);
                                for (int j = 0; j < yv_value.A.Length; j++) { yv_value.A[j] += LL * yy[I].A[j]; }
                                yv_value.RhoRef += LL * yy[I].RhoRef;
                            }
                        }
                    }
                }
            }

            return yv_value;
        }

        /// <summary>
        /// Needs exactly five entries, one per FiveCalStandard. Each enum value cast to int is used
        /// as a row index into five-row arrays, so the values must be 0 to 4. The standard with
        /// index 4 is the reference: its measured coefficient becomes RhoRef, and its power ratios
        /// normalise the other four.
        /// </summary>
        public static SixPortConstants CalculateConstants(Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>> calibrationMeasurements)
        {
            double[,] measuredPower = new double[5, 4];
            double[,] linMag = new double[4, 5];
            double[] sReal_port1 = new double[4];
            double[] sImag_port1 = new double[4];
            double[] kp = new double[4];
            double[,] deltaSReal = new double[4, 4];
            double[,] deltaSImag = new double[4, 4];
            double[,] linMag_norm = new double[3, 5];
            double[,] K = new double[3, 4];
            double[] a1 = new double[3];
            double[] a = new double[3];
            double[] b = new double[3];
            double[] c = new double[3];
            double[] z0 = new double[3];
            double[] z1 = new double[3];
            double[,] m = new double[3, 5];
            double x0, y0, m0;
            double[] x_test = new double[3];
            double[] y_test = new double[3];
            double[,] M = new double[3, 4];
            double[] Q0 = new double[3];
            double[] Q1 = new double[3];
            double[] Q2 = new double[3];
            double[] Q3 = new double[3];
            ComplexNumber[] DUTrho = new ComplexNumber[5];
            ComplexNumber[] measRho = new ComplexNumber[5];

            ComplexNumber num1, num2;
            double m0sq;
            SixPortConstants newConstants;

            //Check that we have 5 standards
            if (calibrationMeasurements == null || calibrationMeasurements.Count != 5) { throw new ArgumentException("Five standards are required to calculate six port calibration constants"); }

            // To do the following linear algebra manipulations it seems that only one matrix operation is needed, 
            // but of greater dimensions.  Leaving alone since it does work...

            foreach (FiveCalStandard fivestd in Enum.GetValues(typeof(FiveCalStandard)))
            {
                int r = (int)fivestd;
                for (int i = 0; i < 4; i++)
                {
                    // This portion of the function takes the four power levels in dBm, and converts
                    // them to linear magitude.
                    double powerLevel_dBm = calibrationMeasurements[fivestd].Item1[i];					// Pull value from dict.
                    double powerLevel_linMag = Math.Pow(10.0, powerLevel_dBm / 10.0);	// Absolute magitude
                    measuredPower[r, i] = powerLevel_linMag;
                }
            }

            // This loop fills the array with the measured reflection coefficient
            // of each of the five standards.  
            foreach (FiveCalStandard fivestd in Enum.GetValues(typeof(FiveCalStandard)))
            {
                int r = (int)fivestd;
                measRho[r] = calibrationMeasurements[fivestd].Item2;
            }

            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    linMag[i, j] = measuredPower[j, i];// Note the inversion of i and j index here!!!  linMa[i][j] is the transpose of measuredPower!
                }
            }

            // Moves every coefficient into a frame where the reference standard sits at zero,
            // using (rho − rhoRef) / (1 − rho·rhoRef). DUTrho[4] is therefore 0, and only indices
            // 0 to 3 are used afterwards, since dividing by its magnitude would divide by zero.
            for (int j = 0; j < 5; j++)
            {
                num1 = measRho[j] - measRho[4];
                num2 = new ComplexNumber(1.0, 0.0) - measRho[j] * measRho[4];
                DUTrho[j] = num1 / num2;
            }

            for (int i = 0; i < 4; i++)
            {
                // s = rho / |rho|² for each non-reference standard. A standard whose shifted
                // coefficient is zero makes these values non-finite.
                sReal_port1[i] = DUTrho[i].Real / (DUTrho[i].Real * DUTrho[i].Real + DUTrho[i].Imag * DUTrho[i].Imag);
                sImag_port1[i] = DUTrho[i].Imag / (DUTrho[i].Real * DUTrho[i].Real + DUTrho[i].Imag * DUTrho[i].Imag);

                for (int j = 0; j < 4; j++)
                {
                    sReal_port1[j] = DUTrho[j].Real / (DUTrho[j].Real * DUTrho[j].Real + DUTrho[j].Imag * DUTrho[j].Imag);
                    sImag_port1[j] = DUTrho[j].Imag / (DUTrho[j].Real * DUTrho[j].Real + DUTrho[j].Imag * DUTrho[j].Imag);

                    // deltaS[i, j] = s[i] − s[j], so both arrays are antisymmetric with a zero
                    // diagonal.
                    deltaSReal[i, j] = sReal_port1[i] - sReal_port1[j];
                    deltaSImag[i, j] = sImag_port1[i] - sImag_port1[j];
                }
            }

            // Each kp uses differences of consecutive standards around the cycle 0→1→2→3→0. kp[1],
            // kp[2] and kp[3] are the same expression with every index rotated by one more step.
            kp[0] = deltaSImag[0, 1] * deltaSReal[1, 2] * deltaSReal[2, 3]
                  - deltaSImag[1, 2] * deltaSReal[2, 3] * deltaSReal[3, 0]
                  - deltaSReal[0, 1] * deltaSReal[1, 2] * deltaSImag[2, 3] 
                  + deltaSReal[1, 2] * deltaSReal[2, 3] * deltaSImag[3, 0];
            

            kp[1] = deltaSImag[1, 2] * deltaSReal[2, 3] * deltaSReal[3, 0]
                    - deltaSImag[2, 3] * deltaSReal[3, 0] * deltaSReal[0, 1]
                    - deltaSReal[1, 2] * deltaSReal[2, 3] * deltaSImag[3, 0] 
                    + deltaSReal[2, 3] * deltaSReal[3, 0] * deltaSImag[0, 1];

            kp[2] = deltaSImag[2, 3] * deltaSReal[3, 0] * deltaSReal[0, 1] 
                    - deltaSImag[3, 0] * deltaSReal[0, 1] * deltaSReal[1, 2]
                    - deltaSReal[2, 3] * deltaSReal[3, 0] * deltaSImag[0, 1]
                    + deltaSReal[3, 0] * deltaSReal[0, 1] * deltaSImag[1, 2];

            kp[3] = deltaSImag[3, 0] * deltaSReal[0, 1] * deltaSReal[1, 2] 
                    - deltaSImag[0, 1] * deltaSReal[1, 2] * deltaSReal[2, 3]
                    - deltaSReal[3, 0] * deltaSReal[0, 1] * deltaSImag[1, 2]
                    + deltaSReal[0, 1] * deltaSReal[1, 2] * deltaSImag[2, 3];

            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // The power of port j over the fourth port's power for standard i; for
                    // example, 2 mW over 1 mW gives 2.
                    linMag_norm[j, i] = linMag[j, i] / linMag[3, i];
                }
            }

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // K compares each standard's ratio with the reference standard's ratio. The
                    // reference itself would give 1, so only the first four columns are kept.
                    K[i, j] = linMag_norm[i, j] / linMag_norm[i, 4];
                }
            }

            for (int i = 0; i < 3; i++)
            {
                a1[i] = a[i] = b[i] = c[i] = 0.0;
                for (int j = 0; j < 4; j++)
                {
                    // a1, a, b and c are kp-weighted sums over the four standards for each ratioed
                    // port. a1 also includes 1/|rho|², and b and c include the two parts of s.
                    a1[i] += (K[i, j] - 1.0) * kp[j] / (Math.Pow(DUTrho[j].Real, 2.0) + Math.Pow(DUTrho[j].Imag, 2.0));
                    a[i] += K[i, j] * kp[j];
                    b[i] += 2 * K[i, j] * sReal_port1[j] * kp[j];
                    c[i] += 2 * K[i, j] * sImag_port1[j] * kp[j];
                }
            }

            // These z0 and z1 variables, as well as the other m-variable are used to solve for x0
            // and y0, in other words, the positons of one of the three q-circle intersections.
            for (int i = 0, j = 1; i < 3; i++)
            {
                // Pairs each port with the next one cyclically (0 with 1, 1 with 2, 2 with 0) and
                // forms 2×2 cross products of the two ports' sums into m, z0 and z1.
                m[i, 0] = b[i] * c[j] - c[i] * b[j];
                m[i, 1] = c[i] * a[j] - a[i] * c[j];
                m[i, 2] = c[i] * a1[j] - a1[i] * c[j];
                m[i, 3] = b[i] * a[j] - a[i] * b[j];
                m[i, 4] = b[i] * a1[j] - a1[i] * b[j];

                z0[i] = m[i, 0] * m[i, 0] - 2 * (m[i, 1] * m[i, 2] + m[i, 3] * m[i, 4]);
                z0[i] = z0[i] / (2 * (m[i, 1] * m[i, 1] + m[i, 3] * m[i, 3]));
                z1[i] = (m[i, 2] * m[i, 2] + m[i, 4] * m[i, 4]);
                z1[i] = z1[i] / (m[i, 1] * m[i, 1] + m[i, 3] * m[i, 3]);

                j++;
                if (j == 3) { j = 0; }
            }
            x0 = 0.0;
            y0 = 0.0;
            for (int i = 0; i < 3; i++)
            {
                // Takes the minus-sign root for each pair and averages the three estimates into x0
                // and y0. If z0² < z1 the square root is NaN, which carries into the constants and
                // can be caught with SixPortConstants.IsNaN.
                x_test[i] = (z0[i] - Math.Sqrt(z0[i] * z0[i] - z1[i])) * m[i, 1] + m[i, 2];
                x_test[i] = x_test[i] / m[i, 0];

                y_test[i] = (z0[i] - Math.Sqrt(z0[i] * z0[i] - z1[i])) * m[i, 3] + m[i, 4];
                y_test[i] = y_test[i] / m[i, 0];

                x0 += x_test[i];
                y0 += y_test[i];

            }
            x0 = x0 / 3.0;
            y0 = y0 / 3.0;
            // m0 is |x0 + j·y0|², reused in M and in the F, G and H formulas.
            m0 = x0 * x0 + y0 * y0;

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    M[i, j] = (K[i, j] - 1.0) / (Math.Pow(DUTrho[j].Real, 2.0) + Math.Pow(DUTrho[j].Imag, 2.0)) +
                        K[i, j] * (m0 + 2.0 * x0 * sReal_port1[j] - 2.0 * y0 * sImag_port1[j]);
                }
            }
            // j, k and l stay 1, 2 and 3 on every pass, so each port uses standards 1 to 3 here.
            // Q0 and Q1 share one denominator, and Q0 + j·Q1 later becomes A[i].
            for (int i = 0, j = 1, k = 2, l = 3; i < 3; i++)
            {

                Q0[i] = M[i, j] * deltaSImag[k, l] + M[i, k] * deltaSImag[l, j] + M[i, l] * deltaSImag[j, k];
                Q0[i] = Q0[i] / (2 * (sReal_port1[j] * deltaSImag[k, l] + sReal_port1[k] * deltaSImag[l, j] + sReal_port1[l] * deltaSImag[j, k]));

                Q1[i] = M[i, j] * deltaSReal[k, l] + M[i, k] * deltaSReal[l, j] + M[i, l] * deltaSReal[j, k];
                Q1[i] = Q1[i] / (2 * (sReal_port1[j] * deltaSImag[k, l] + sReal_port1[k] * deltaSImag[l, j] + sReal_port1[l] * deltaSImag[j, k]));

                Q2[i] = Q0[i] * Q0[i] + Q1[i] * Q1[i];
            }

            for (int i = 0; i < 3; i++)
            {
                // Q3 keeps the reference standard's power ratio for each port. It divides the
                // first three F, G and H terms and seeds q.
                Q3[i] = linMag_norm[i, 4];
            }
            // m0sq is the determinant of the 3×3 matrix with rows (Q2[i], Q0[i], Q1[i]). Every F,
            // G and H term divides by it, so a zero determinant gives non-finite constants.
            m0sq = Q2[0] * (Q0[1] * Q1[2] - Q0[2] * Q1[1]) + Q2[1] * (Q0[2] * Q1[0] - Q0[0] * Q1[2]) + Q2[2] * (Q0[0] * Q1[1] - Q0[1] * Q1[0]);

            //These are the constants
            //F constants first
            newConstants = new SixPortConstants();
            // The first three F and G terms are also divided by that port's Q3. F[3] and G[3]
            // multiply the fourth port ratio, which LinMag_Norm fixes at 1.
            newConstants.F[0] = -(Q2[1] * (Q1[2] - y0) + Q2[2] * (y0 - Q1[1]) + m0 * (Q1[1] - Q1[2])) / (2 * m0sq * Q3[0]);
            newConstants.F[1] = (Q2[2] * (y0 - Q1[0]) + m0 * (Q1[0] - Q1[2]) + Q2[0] * (Q1[2] - y0)) / (2 * m0sq * Q3[1]);
            newConstants.F[2] = -(m0 * (Q1[0] - Q1[1]) + Q2[0] * (Q1[1] - y0) + Q2[1] * (y0 - Q1[0])) / (2 * m0sq * Q3[2]);
            newConstants.F[3] = (Q2[0] * (Q1[1] - Q1[2]) + Q2[1] * (Q1[2] - Q1[0]) + Q2[2] * (Q1[0] - Q1[1])) / (2 * m0sq);

            //G constants
            newConstants.G[0] = -(Q2[1] * (Q0[2] - x0) + Q2[2] * (x0 - Q0[1]) + m0 * (Q0[1] - Q0[2])) / (2 * m0sq * Q3[0]);
            newConstants.G[1] = (Q2[2] * (x0 - Q0[0]) + m0 * (Q0[0] - Q0[2]) + Q2[0] * (Q0[2] - x0)) / (2 * m0sq * Q3[1]);
            newConstants.G[2] = -(m0 * (Q0[0] - Q0[1]) + Q2[0] * (Q0[1] - x0) + Q2[1] * (x0 - Q0[0])) / (2 * m0sq * Q3[2]);
            newConstants.G[3] = (Q2[0] * (Q0[1] - Q0[2]) + Q2[1] * (Q0[2] - Q0[0]) + Q2[2] * (Q0[0] - Q0[1])) / (2 * m0sq);

            //H constant (3)
            newConstants.H[0] = -(Q2[1] * (Q0[2] * y0 - x0 * Q1[2]) + Q2[2] * (x0 * Q1[1] - Q0[1] * y0) + m0 * (Q0[1] * Q1[2] - Q0[2] * Q1[1])) / (m0sq * Q3[0]);
            newConstants.H[1] = (Q2[2] * (x0 * Q1[0] - Q0[0] * y0) + m0 * (Q0[0] * Q1[2] - Q0[2] * Q1[0]) + Q2[0] * (Q0[2] * y0 - x0 * Q1[2])) / (m0sq * Q3[1]);
            newConstants.H[2] = -(m0 * (Q0[0] * Q1[1] - Q0[1] * Q1[0]) + Q2[0] * (Q0[1] * y0 - x0 * Q1[1]) + Q2[1] * (x0 * Q1[0] - Q0[0] * y0)) / (m0sq * Q3[2]);

            //Reference reflection coefficient
            newConstants.RhoRef = measRho[4];

            //A constants (real and imaginary)
            for (int i = 0; i < 3; i++) { newConstants.A[i] = new ComplexNumber(Q0[i], Q1[i]); }
            newConstants.A[3] = new ComplexNumber(x0, y0);

            //q-constants (3)
            for (int i = 0; i < 3; i++) { newConstants.q[i] = Q3[i]; }

            //Update this value
            for (int i = 0; i < 3; i++)
            {
                // Must run before the A update below, because it uses the unshifted A values: q[i]
                // is scaled by Norm((1 − A[i]·RhoRef) / (1 − A[3]·RhoRef)).
                newConstants.q[i] = newConstants.q[i] * ComplexMath.Norm((1 - (newConstants.A[i] * newConstants.RhoRef)) / (1 - (newConstants.A[3] * newConstants.RhoRef)));
            }

            //Update the A-Constants
            for (int i = 0; i < 4; i++)
            {
                // Applies to every A the same form used for DUTrho above: (A − RhoRef) / (1 −
                // A·RhoRef).
                newConstants.A[i] = (newConstants.A[i] - newConstants.RhoRef) / (1 - newConstants.A[i] * newConstants.RhoRef);
            }

            return newConstants;
        }

        /// <summary>
        /// Returns the first three port readings as linear power ratios to the fourth, computed
        /// from dB differences, with the fourth entry set to 1. Only the dBm fields are read,
        /// through the indexer; for example, 3 dBm against 0 dBm gives about 2.0.
        /// </summary>
        public static double[] LinMag_Norm(SixPortMeasurement measurement)
        {
            double[] linMag_norm = new double[4];

            for (int i = 0; i < 3; i++)
            {
                double deltaPowerLevel = measurement[i] - measurement[3];  // This is how it is done in the Labview code, and is calculating delta-power.
                linMag_norm[i] = Math.Pow(10.0, deltaPowerLevel / 10.0);
            }
            linMag_norm[3] = 1.0;
            return linMag_norm;
        }

        public static ComplexNumber GetReflectionCoefficient(SixPortMeasurement measurement, SixPortConstants constants)
        {
            double[] linMag_norm = LinMag_Norm(measurement);
            double numReal = linMag_norm[0] * constants.F[0] + linMag_norm[1] * constants.F[1] + linMag_norm[2] * constants.F[2] + linMag_norm[3] * constants.F[3];
            double numImag = linMag_norm[0] * constants.G[0] + linMag_norm[1] * constants.G[1] + linMag_norm[2] * constants.G[2] + linMag_norm[3] * constants.G[3];
            // H supplies three terms and the fourth is a constant 1, so an all-zero H leaves denom
            // at 1.
            double denom = linMag_norm[0] * constants.H[0] + linMag_norm[1] * constants.H[1] + linMag_norm[2] * constants.H[2] + 1.0;
            ComplexNumber rho = new ComplexNumber(numReal / denom, numImag / denom);

            // This is the inverse of the shift (rho − RhoRef) / (1 − rho·RhoRef) in
            // CalculateConstants. The result is therefore in the same frame as the measured
            // coefficients that were passed to CalculateConstants.
            return (rho + constants.RhoRef) / (1.0 + rho * constants.RhoRef);
        }

        /// <summary>
        /// Builds one circle per ratioed port from its normalised power n = ratio / q[i]. constant
        /// refers to the same object as constants, not a copy.
        /// </summary>
        public static SixPortUtilities.QCircle[] GetQCircles(SixPortMeasurement measurement, SixPortConstants constants)
        {
            double[] linMag_norm = LinMag_Norm(measurement);
            SixPortConstants constant = constants;
            double tmpRad;
            double qqRadNorm1;
            double biLinFactor;

            QCircle[] QC = new QCircle[3];
            ComplexNumber cent;

            for (int i = 0; i < 3; i++)
            {
                // Radius
                qqRadNorm1 = linMag_norm[i] / constant.q[i];		// n - Absolute Radius
                tmpRad = Math.Sqrt(qqRadNorm1) * ComplexMath.Mag(constant.A[i] - constant.A[3]);
                // biLinFactor = Norm(A[i]) − n·Norm(A[3]) divides both the centre and the radius.
                // It is zero when the two Norm terms balance, and when it is negative the radius
                // comes out negative.
                biLinFactor = ComplexMath.Norm(constant.A[i]) - qqRadNorm1 * ComplexMath.Norm(constant.A[3]);

                // Center
                cent = qqRadNorm1 * ComplexMath.Conj(constant.A[3]) - ComplexMath.Conj(constant.A[i]);

                QC[i] = new QCircle() { Centre = cent / biLinFactor, Radius = tmpRad / biLinFactor };
            }
            return QC;
        }
    }
}
