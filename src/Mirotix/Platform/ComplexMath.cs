using System;
using System.Collections.Generic;

namespace Mirotix.Platform
{
    /// <summary>
    /// Functions on complex numbers, and linear interpolation over tabulated points.
    /// </summary>
    public static class ComplexMath
    {
        public static ComplexNumber GetNumber(double real, double imag)
        {
            return new ComplexNumber(real, imag);
        }

        public static ComplexNumber Conj(ComplexNumber c)
        {
            return new ComplexNumber(c.Real, -c.Imag);
        }

        /// <summary>
        /// e^(j angle) = cos(angle) + j sin(angle), with the angle in radians.
        /// </summary>
        public static ComplexNumber ExpJ(double angle)
        {
            return new ComplexNumber(Math.Cos(angle), Math.Sin(angle));
        }

        /// <summary>
        /// The magnitude |c|.
        /// </summary>
        public static double Mag(ComplexNumber c)
        {
            return System.Numerics.Complex.Abs(new System.Numerics.Complex(c.Real, c.Imag));
        }

        /// <summary>
        /// The squared magnitude |c|^2.
        /// </summary>
        public static double Norm(ComplexNumber c)
        {
            return c.Real * c.Real + c.Imag * c.Imag;
        }

        /// <summary>
        /// The angle of c in radians, from -PI to PI.
        /// </summary>
        public static double Phase(ComplexNumber c)
        {
            return Math.Atan2(c.Imag, c.Real);
        }

        /// <summary>
        /// c^n on the principal branch: |c|^n at n times the phase.
        /// </summary>
        public static ComplexNumber Pow(ComplexNumber c, double n)
        {
            double mag = Math.Pow(Mag(c), n);
            double phase = Phase(c) * n;
            return new ComplexNumber(mag * Math.Cos(phase), mag * Math.Sin(phase));
        }

        /// <summary>
        /// The inverse hyperbolic cosine, ln(x + sqrt(x^2 - 1)), defined for x of 1 or more.
        /// </summary>
        public static double ArcCosh(double x)
        {
            return Math.Log(x + Math.Sqrt(x * x - 1.0));
        }

        /// <summary>
        /// The y at x, linear between the first pair of neighbouring points whose xs span x. The xs
        /// need not rise; outside them the y of the nearer end is returned.
        /// </summary>
        public static double Interpolate(double x, IList<double> xs, IList<double> ys)
        {
            return Interpolate(x, xs, ys, y => y);
        }

        /// <summary>
        /// As Interpolate(x, xs, ys), on the value that selector takes from each y.
        /// </summary>
        public static double Interpolate<T>(double x, IList<double> xs, IList<T> ys, Func<T, double> selector)
        {
            double fraction;
            int i = FindSegment(x, xs, out fraction);
            double y0 = selector(ys[i]);
            if (fraction == 0.0)
            {
                return y0;
            }
            return y0 + (selector(ys[i + 1]) - y0) * fraction;
        }

        /// <summary>
        /// The complex value at each of the given xs, real and imaginary parts interpolated as
        /// Interpolate(x, xs, ys) does.
        /// </summary>
        public static List<ComplexNumber> Interpolate(IList<double> x, IList<double> xs, IList<ComplexNumber> ys)
        {
            var result = new List<ComplexNumber>(x.Count);
            foreach (double value in x)
            {
                double fraction;
                int i = FindSegment(value, xs, out fraction);
                ComplexNumber y0 = ys[i];
                result.Add(fraction == 0.0 ? y0 : y0 + (ys[i + 1] - y0) * fraction);
            }
            return result;
        }

        /// <summary>
        /// The index i of the point to start from and the fraction of the way to point i + 1.
        /// </summary>
        private static int FindSegment(double x, IList<double> xs, out double fraction)
        {
            if (xs.Count == 0)
            {
                throw new ArgumentException("No points to interpolate");
            }

            fraction = 0.0;
            for (int i = 0; i < xs.Count - 1; i++)
            {
                double x0 = xs[i];
                double x1 = xs[i + 1];
                if ((x0 <= x && x <= x1) || (x1 <= x && x <= x0))
                {
                    if (x1 != x0)
                    {
                        fraction = (x - x0) / (x1 - x0);
                    }
                    return i;
                }
            }

            // Outside the points: the nearer end.
            return Math.Abs(x - xs[0]) <= Math.Abs(x - xs[xs.Count - 1]) ? 0 : xs.Count - 1;
        }
    }
}
