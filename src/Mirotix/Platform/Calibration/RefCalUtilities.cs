/*
 * Calibrates a one-port reflection measurement against three known standards (open, short and
 * load). CalculateConstants solves a three-term model from the known and measured coefficient of
 * each standard. GetReflectionCoefficient applies those terms to a new raw reading. Interpolate
 * estimates the terms between the x values at which constants were computed. The methods share no
 * state, and constants from CalculateConstants feed both of the others.
 */
using System;
using System.Collections.Generic;

namespace Mirotix.Platform.Calibration
{
    public class RefCalUtilities
    {
        public static RefCalConstants CalculateConstants(Dictionary<OSLStandard, ComplexNumber> rhoStd, Dictionary<OSLStandard, ComplexNumber> rhom)
        {
            // Only the entry counts are checked. The lookups below by Open, Short and Load still
            // throw KeyNotFoundException if a dictionary holds three entries under other keys.
            if (rhoStd.Count != 3) { throw new ArgumentException("OSL standard reflection coefficient(s) missing"); }
            if (rhom.Count != 3) { throw new ArgumentException("Measurement reflection coefficient(s) missing"); }

            ComplexNumber rhoOS = rhoStd[OSLStandard.Open];
            ComplexNumber rhoSS = rhoStd[OSLStandard.Short];
            ComplexNumber rhoLS = rhoStd[OSLStandard.Load];
            // D is, up to sign, the determinant of the linear system whose rows are [1, rho,
            // rho·measured] for the three standards. r1, r2 and r3 all divide by it, so the three
            // rows must be independent.
            ComplexNumber D = (rhom[OSLStandard.Open] * (rhoOS * (rhoSS - rhoLS)))
                            + (rhom[OSLStandard.Short] * (rhoSS * (rhoLS - rhoOS)))
                            + (rhom[OSLStandard.Load] * (rhoLS * (rhoOS - rhoSS)));
            ComplexNumber r3 = (rhom[OSLStandard.Open] * (rhom[OSLStandard.Short] * rhoLS * (rhoSS - rhoOS))
                                + (rhom[OSLStandard.Short] * rhom[OSLStandard.Load] * rhoOS * (rhoLS - rhoSS))
                                + (rhom[OSLStandard.Open] * rhom[OSLStandard.Load] * rhoSS * (rhoOS - rhoLS))) / D;
            ComplexNumber r1 = (rhom[OSLStandard.Open] * (rhom[OSLStandard.Short] * (rhoOS - rhoSS))
                              + (rhom[OSLStandard.Short] * rhom[OSLStandard.Load] * (rhoSS - rhoLS))
                              + (rhom[OSLStandard.Load] * rhom[OSLStandard.Open] * (rhoLS - rhoOS))) / D;
            ComplexNumber r2 = (rhom[OSLStandard.Load] * (rhoSS - rhoOS)
                             + (rhom[OSLStandard.Short] * (rhoOS - rhoLS))
                             + (rhom[OSLStandard.Open] * (rhoLS - rhoSS))) / D;
            return new RefCalConstants(r3, r1, r2);
        }
        /// <summary>
        /// Solves measured = (A + B·rho) / (1 + C·rho) for rho, which gives (measured − A) / (B −
        /// C·measured).
        /// </summary>
        public static ComplexNumber GetReflectionCoefficient(RefCalConstants c, ComplexNumber rhom)
        {
            return (rhom - c.A) / (c.B - (c.C * rhom));
        }
        /// <summary>
        /// xv must be ascending, with yv holding the constants at each x. Intervals are half-open
        /// [xv[i], xv[i+1]), so one interval matches when the x values are strictly increasing.
        /// </summary>
        public static RefCalConstants Interpolate(double xpt, IList<double> xv, IList<RefCalConstants> yv)
        {
            RefCalConstants yv_value = new RefCalConstants();
            int nd = xv.Count;
            int n = 2;  // Quadratic interpolation between three points
            if (nd == 1)
            {
                yv_value = yv[0];
            }
            else if (xpt < xv[0]) // Linear range(extrapolate)
            {
                // Below the first point, and at or above the last, the end point's constants are
                // returned unchanged.
                yv_value = yv[0];
            }
            else if (xpt >= xv[nd - 1]) // Linear range(extrapolate)	
            {
                yv_value = yv[nd - 1];
            }
            else
            {
                // Find the the points in xv to be used for the interpolation
                // Then do a quadratic interpolation	
                for (int i = 0; i < nd - 1; i++)
                {
                    if (xpt >= xv[i] && xpt < xv[i + 1])
                    {
                        double[] xx = new double[3];
                        RefCalConstants[] yy = new RefCalConstants[3];
                        // The window is normally the interval's left point and the next two. In
                        // the last interval (i = nd − 2) it shifts back one point. With nd == 2
                        // neither branch runs and xx stays zero, so the next test must check nd ==
                        // 2 first.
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
                        // Falls back to a straight line when neighbouring spacings differ by more
                        // than a factor of five. Points 1, 2, 3 give ratio 1 and use the
                        // quadratic; points 1, 2, 20 give ratio 18 and use the line.
                        if (nd == 2 || Math.Abs((xx[2] - xx[1]) / (xx[1] - xx[0])) < 0.2 || Math.Abs((xx[2] - xx[1]) / (xx[1] - xx[0])) > 5.0)
                        {
                            // Example: xv[i] = 1, xv[i+1] = 3 and xpt = 2 give weight 0.5.
                            double weight = (xpt - xv[i]) / (xv[i + 1] - xv[i]);
                            yv_value.A = weight * (yv[i + 1].A - yv[i].A) + yv[i].A;
                            yv_value.B = weight * (yv[i + 1].B - yv[i].B) + yv[i].B;
                            yv_value.C = weight * (yv[i + 1].C - yv[i].C) + yv[i].C;
                        }
                        else
                        {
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
                                ComplexNumber LL = new ComplexNumber(L, 0);
                                yv_value.A += LL * yy[I].A;
                                yv_value.B += LL * yy[I].B;
                                yv_value.C += LL * yy[I].C;
                            }
                        }
                    }
                }
            }

            return yv_value;
        }
    }
}
