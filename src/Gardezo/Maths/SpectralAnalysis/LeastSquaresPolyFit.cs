using Gardezo.Maths.CLAPACKDotNet;
using System;
using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>
    /// Class to help in finding the peaks of the sweep trace
    /// Gets a filter response and returns a polynomial that has
    /// the best fit to the filter response using a least squares
    /// method.
    /// </summary>
    public class LeastSquaresPolyFit
    {
        #region Public variables/types

        /// <summary>
        /// One measured point of a filter response: offset in kHz and its rejection value.
        /// </summary>
        public struct FilterRejection
        {
            public double FreqOffset_kHz;
            public double Rejection;
        };

        #endregion

        #region Public methods

        /// <summary>
        /// This method calculates the coefficients of the polynomial that matches the filter response
        /// </summary>
        /// <param name="filterResponse">filter response in the form of an array of frequencies and the extent to which they are rejected/passed</param>
        /// <returns>array of coefficients in the order [1,x,x^2]</returns>
        public double[] CalculateLeastSquaresPolyFit(FilterRejection[] filterResponse)
        {
            int numPts = filterResponse.Length;

            // A quadratic has three unknowns, so at least PolynomialOrder + 1 = 3 points are
            // required; the literal 3 must change with PolynomialOrder.
            if (numPts < 3)
                throw new ArgumentException("Error:  At least " + (PolynomialOrder + 1) + " frequency points are needed for this operation.", "numPts");

            ComplexMatrix matA, matb, solution;

            // Vandermonde design matrix: row i is [1, f_i, f_i^2]. Example: an offset of 10 kHz
            // gives the row [1, 10, 100].
            matA = new ComplexMatrix(numPts, PolynomialOrder + 1); // matrix of x values i.e. [1 x^1 x^2 x^3 ...]
            for (int filterIdx = 0; filterIdx < numPts; ++filterIdx)
            {
                for (int degreeIdx = 0; degreeIdx < PolynomialOrder + 1; ++degreeIdx)
                {
                    matA[filterIdx, degreeIdx] = new ComplexNumber(Math.Pow(filterResponse[filterIdx].FreqOffset_kHz, Convert.ToDouble(degreeIdx)), 0.0);
                }
            }

            matb = new ComplexMatrix(numPts, 1); // matrix of y values
            for (int filterIdx = 0; filterIdx < numPts; ++filterIdx)
            {
                matb[filterIdx, 0] = new ComplexNumber(filterResponse[filterIdx].Rejection, 0.0);
            }

            // Solve for the polynomial coefficients
            solution = CLAPACK.SolveLinearLeastSquares(matA, matb, -1.0);

            double[] polynomialCoefficients = new double[PolynomialOrder + 1];
            for (int i = 0; i < PolynomialOrder + 1; i++)
            {
                polynomialCoefficients[i] = solution[i, 0].Real;
            }

            return polynomialCoefficients; // [1,x,x^2]
        }

        #endregion

        #region Private methods/variables

        private const int PolynomialOrder = 2;

        #endregion
    }
}
