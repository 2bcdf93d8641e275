using System;
using System.Numerics;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

using Mirotix.Platform;

namespace Gardezo.Maths.CLAPACKDotNet
{
    /// <summary>
    /// The LAPACK routines the spectral estimators use (ZGEMM, ZGESVD, ZGELSS and polynomial
    /// roots), with LAPACK's conventions, computed by MathNet.Numerics.
    /// </summary>
    public static class CLAPACK
    {
        /// <summary>
        /// ZGEMM: C = alpha * op(A) * op(B) + beta * C, where op is 'N' (as is), 'T' (transpose) or
        /// 'C' (conjugate transpose). C is overwritten and returned.
        /// </summary>
        public static ComplexMatrix MatrixMultiply(ComplexMatrix A, ComplexMatrix B, ComplexMatrix C, char transA, char transB,
                                                   ComplexNumber alpha, ComplexNumber beta)
        {
            Matrix<Complex> product = Op(ToMatrix(A), transA) * Op(ToMatrix(B), transB);

            if (product.RowCount != C.NumRows || product.ColumnCount != C.NumCols)
                throw new ArgumentException("MatrixMultiply:  Matrices have incompatible dimensions.");

            Complex a = ToComplex(alpha);
            Complex b = ToComplex(beta);

            for (int row = 0; row < C.NumRows; row++)
            {
                for (int col = 0; col < C.NumCols; col++)
                    C[row, col] = ToComplexNumber(a * product[row, col] + b * ToComplex(C[row, col]));
            }

            return C;
        }

        /// <summary>
        /// ZGESVD: A = U * diag(S) * VT, singular values in descending order. VT is returned as
        /// LAPACK returns it (the conjugate transpose of V). job 'A' (the one the estimators use)
        /// gives the full U (m x m) and VT (n x n).
        /// </summary>
        public static void SingularValueDecomposition(char job, ComplexMatrix A, out ComplexMatrix U, out double[] S,
                                                      out ComplexMatrix VT)
        {
            if (job != 'A' && job != 'a')
                throw new NotSupportedException("SingularValueDecomposition:  Only job 'A' is supported.");

            var svd = Svd(A, "SingularValueDecomposition");

            int k = Math.Min(A.NumRows, A.NumCols);

            S = new double[k];
            for (int i = 0; i < k; i++)
                S[i] = svd.S[i].Real;

            U = ToComplexMatrix(svd.U);
            VT = ToComplexMatrix(svd.VT);
        }

        /// <summary>
        /// Rank-"rank" approximation from an SVD: U(:, 0..rank-1) * diag(S(0..rank-1)) * VT(0..rank-1, :).
        /// </summary>
        public static ComplexMatrix LowRankApproximation(ComplexMatrix U, double[] S, ComplexMatrix VT, int rank)
        {
            Matrix<Complex> u = ToMatrix(U).SubMatrix(0, U.NumRows, 0, rank);
            Matrix<Complex> vt = ToMatrix(VT).SubMatrix(0, rank, 0, VT.NumCols);
            Matrix<Complex> s = Matrix<Complex>.Build.Dense(rank, rank);

            for (int i = 0; i < rank; i++)
                s[i, i] = S[i];

            return ToComplexMatrix(u * s * vt);
        }

        /// <summary>
        /// ZGELSS: minimum-norm least-squares solution X of A * X = B, using the SVD of A.
        /// Singular values at or below rcond * S(0) count as zero; a negative rcond means machine
        /// precision. X has A.NumCols rows and B.NumCols columns.
        /// </summary>
        public static ComplexMatrix SolveLinearLeastSquares(ComplexMatrix A, ComplexMatrix B, double rcond)
        {
            var svd = Svd(A, "SolveLinearLeastSquares");

            int k = Math.Min(A.NumRows, A.NumCols);
            double threshold = (rcond < 0 ? Precision.DoublePrecision : rcond) * (k > 0 ? svd.S[0].Real : 0.0);

            // X = V * diag(1/S) * U^H * B over the singular values above the threshold.
            Matrix<Complex> sInv = Matrix<Complex>.Build.Dense(A.NumCols, A.NumRows);
            for (int i = 0; i < k; i++)
            {
                if (svd.S[i].Real > threshold)
                    sInv[i, i] = 1.0 / svd.S[i].Real;
            }

            Matrix<Complex> X = svd.VT.ConjugateTranspose() * sInv * svd.U.ConjugateTranspose() * ToMatrix(B);

            return ToComplexMatrix(X);
        }

        /// <summary>
        /// Roots of the polynomial coeffs[0]*z^n + coeffs[1]*z^(n-1) + ... + coeffs[n] (highest
        /// power first): n roots, in no set order. Trailing zero coefficients give roots at zero;
        /// the others are the eigenvalues of the companion matrix.
        /// </summary>
        public static ComplexNumber[] FactorPolynomial(ComplexNumber[] coeffs)
        {
            int n = coeffs.Length - 1;
            ComplexNumber[] roots = new ComplexNumber[n];

            // Roots at zero are set apart, as the eigenvalue iteration does not end on an exactly
            // nilpotent companion block.
            int degree = n;
            while (degree > 0 && coeffs[degree].Real == 0.0 && coeffs[degree].Imag == 0.0)
                degree--;
            for (int i = degree; i < n; i++)
                roots[i] = new ComplexNumber(0.0, 0.0);

            if (degree == 0)
                return roots;

            Complex lead = ToComplex(coeffs[0]);

            Matrix<Complex> companion = Matrix<Complex>.Build.Dense(degree, degree);
            for (int j = 0; j < degree; j++)
                companion[0, j] = -ToComplex(coeffs[j + 1]) / lead;
            for (int i = 1; i < degree; i++)
                companion[i, i - 1] = Complex.One;

            MathNet.Numerics.LinearAlgebra.Factorization.Evd<Complex> evd;

            try
            {
                evd = companion.Evd(Symmetricity.Asymmetric);
            }
            catch (NonConvergenceException e)
            {
                throw new CLAPACKException("FactorPolynomial:  The eigenvalue computation did not converge.", e);
            }

            for (int i = 0; i < degree; i++)
                roots[i] = ToComplexNumber(evd.EigenValues[i]);

            return roots;
        }

        private static Matrix<Complex> Op(Matrix<Complex> X, char trans)
        {
            switch (trans)
            {
                case 'N':
                case 'n':
                    return X;
                case 'T':
                case 't':
                    return X.Transpose();
                case 'C':
                case 'c':
                    return X.ConjugateTranspose();
                default:
                    throw new ArgumentException("Invalid transpose flag '" + trans + "'.", "trans");
            }
        }

        private static Complex ToComplex(ComplexNumber c)
        {
            return new Complex(c.Real, c.Imag);
        }

        private static ComplexNumber ToComplexNumber(Complex c)
        {
            return new ComplexNumber(c.Real, c.Imaginary);
        }

        /// <summary>
        /// The full SVD of A; MathNet's non-convergence is reported as the named routine's failure.
        /// </summary>
        private static MathNet.Numerics.LinearAlgebra.Factorization.Svd<Complex> Svd(ComplexMatrix A, string routine)
        {
            try
            {
                return ToMatrix(A).Svd(true);
            }
            catch (NonConvergenceException e)
            {
                throw new CLAPACKException(routine + ":  The SVD did not converge.", e);
            }
        }

        private static Matrix<Complex> ToMatrix(ComplexMatrix X)
        {
            return Matrix<Complex>.Build.Dense(X.NumRows, X.NumCols, (row, col) => ToComplex(X[row, col]));
        }

        private static ComplexMatrix ToComplexMatrix(Matrix<Complex> X)
        {
            ComplexMatrix Y = new ComplexMatrix(X.RowCount, X.ColumnCount);

            for (int row = 0; row < X.RowCount; row++)
            {
                for (int col = 0; col < X.ColumnCount; col++)
                    Y[row, col] = ToComplexNumber(X[row, col]);
            }

            return Y;
        }
    }
}
