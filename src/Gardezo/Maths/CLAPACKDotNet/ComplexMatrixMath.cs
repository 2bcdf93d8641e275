using System;
using System.Linq;
using System.Text;
using Mirotix.Platform;

namespace Gardezo.Maths.CLAPACKDotNet
{
    public static class ComplexMatrixMath
    {
        /// <summary>
        /// FFT uses a negative exponent and no scaling; IFFT uses a positive exponent and divides
        /// by the padded length.
        /// </summary>
        public enum FFTDirection { FFT, IFFT};

        /// <summary>
        /// Takes the transpose of the matrix X   
        /// </summary>
        public static ComplexMatrix Transpose(ComplexMatrix X)
        {
            // allocate memory
            ComplexMatrix Y = new ComplexMatrix(X.NumCols, X.NumRows);

            // compute the transpose
            for (int row = 0; row < X.NumRows; row++)
            {
                for (int col = 0; col < X.NumCols; col++)
                    Y[col, row] = X[row, col];
            }

            return Y;            
        }

        /// <summary>
        /// Computes the complex conjugate of each element in the matrix X   
        /// </summary>
        public static ComplexMatrix ComplexConjugate(ComplexMatrix X)
        {
            // allocate memory
            ComplexMatrix Y = new ComplexMatrix(X.NumRows, X.NumCols);

            // compute the complex conjugate
            for (int row = 0; row < X.NumRows; row++)
            {
                for (int col = 0; col < X.NumCols; col++)
                    Y[row, col] = ComplexMath.Conj(X[row, col]);
            }

            return Y;            
        }

        /// <summary>
        /// Computes the ConjugateTranspose of the matrix X   
        /// </summary>
        public static ComplexMatrix ConjugateTranspose(ComplexMatrix X)
        {
            // Conjugating before transposing gives the Hermitian transpose; the two steps commute,
            // so the order does not change the result.
            return Transpose(ComplexConjugate(X));            
        }

        /// <summary>
        /// Generate the Fourier Matrix of dimension NumPts x ZeroPad*NumPts for use in FFT/IFFT 
        /// </summary> 
        public static ComplexMatrix FourierMatrix(int NumPts, int ZeroPadFactor, FFTDirection Direction)
        {
            // declare necessary variables
            ComplexMatrix X;
            // The product is formed in int before widening to long, so a very large NumPts *
            // ZeroPadFactor can overflow before the assignment.
            long ZeroPadPts = NumPts * ZeroPadFactor;;
            double angle;
            double sign;
            double scale;

            // allocate memory
            X = new ComplexMatrix((int)ZeroPadPts, NumPts);

            // initialize the sign and scale parameters
            if (Direction == FFTDirection.FFT)
            {
                sign = -1;
                scale = 1;
            }
            else
            {
                sign = 1;
                // The inverse divides by the padded length, not by NumPts, matching the row count
                // of the matrix.
                scale = 1.0 / Convert.ToDouble(ZeroPadPts);
            }

            // populate the matrix
            for (int row = 0; row < X.NumRows; row++)
            {
                for (int col = 0; col < X.NumCols; col++)
                {
                    // Element (row, col) is exp(sign * j * 2*pi*row*col / ZeroPadPts); for
                    // example, with 4 points, pad factor 2, row 1 and col 2, the angle is -pi/2
                    // for the FFT.
                    angle = sign * 2 * Math.PI * Convert.ToDouble(row) * Convert.ToDouble(col) / Convert.ToDouble(ZeroPadPts);
                    X[row, col] = scale * ComplexMath.ExpJ(angle);
                }
            }

            return X;
        }

        /// <summary>
        /// An FFT/IFFT that supports zero-padding   
        /// The FFT/IFFT is done using decimation-in-time:  n = log2(length)
        /// The difficulty with this FFT/IFFT is that the fourier matrix generated
        /// to implement the FFT/IFFT using "MatrixMultiply" method is never created. 
        /// Instead the FFT/IFFT is explicitly calculated in "DITFFT"
        /// where the fourier matrix is implemented recursively and therfore never
        /// has to be calculated explicitly. 
        /// </summary>      
        public static ComplexMatrix FFT(ComplexMatrix x, int ZeroPadFactor, FFTDirection Direction)
        {
            // declare the necessary variables
            int NumPts = x.NumRows;
            int ZeroPadPts;
            // The padded length is rounded up to a power of two because DITFFT halves the length
            // at each level; for example, 5 points with factor 2 gives log2(10) = 3.32, so n = 4
            // and 16 points.
            double n = Math.Ceiling(Math.Log(Convert.ToDouble(NumPts) * ZeroPadFactor, 2));
            ZeroPadPts = Convert.ToInt32(Math.Pow(2, n));
            double lengthscale;

            // allocate memory for x and make the zero-padding
            ComplexNumber[] c = new ComplexNumber[ZeroPadPts];
            ComplexNumber[] ret;
            ComplexMatrix X;

            for (int row = 0; row < ZeroPadPts; row++)
            {
                // Rows past the input length are filled with zeros, which is the zero padding;
                // only column 0 of x is read.
                if (row >= NumPts)
                    c[row] = new ComplexNumber(0, 0);
                else if (Direction == FFTDirection.FFT)
                    c[row] = x[row, 0];
                else
                    c[row] = ComplexMath.Conj(x[row, 0]);
            }

            // compute the FFT/IFFT using the "DITFFT" method
            ret = DITFFT(c);

            // compute and apply the proper scaling for the IFFT
            if (Direction == FFTDirection.IFFT)
            {
                // The inverse is computed as conj(FFT(conj(x))) / N, which reuses the forward
                // DITFFT for both directions.
                for (int row = 0; row < ZeroPadPts; row++)
                    ret[row] = ComplexMath.Conj(ret[row]) / Convert.ToDouble(ZeroPadPts);
            }

            // scale the result so the magnitude of FFT = original waveform
            lengthscale = Convert.ToDouble(ZeroPadPts) / Convert.ToDouble(NumPts);
            // The scale is applied in both directions; for example, 10 input points padded to 16
            // gives a factor of 1.6.
            for (int row = 0; row < ZeroPadPts; row++)
                ret[row] *= lengthscale;

            // return the result as a matrix
            X = new ComplexMatrix(ZeroPadPts, 1);
            for (int row = 0; row < ZeroPadPts; row++)
                X[row, 0] = ret[row];

            return X;
        }
        
        /// <summary>
        /// Performs a decimation-in-time FFT on a vector of complex numbers
        /// </summary>
        private static ComplexNumber[] DITFFT(ComplexNumber[] x)
        {
            // (x[2n]) is even
            // (x[2n + 1]) is odd

            // c is the output, xallocates memory length: x.length
            // temp[] is the array of intermediary products allocated as c[]

            ComplexNumber[] c;
            ComplexNumber[] temp1;
            ComplexNumber[] temp2;
            ComplexNumber[] f1, f2;
            int N = x.Length;

            // allocate memory
            c = new ComplexNumber[N];

            // Recursion stops at length 1; the length must be a power of two, or an odd length
            // greater than 1 would drop its last element.
            if (N == 1)
            {
                c[0] = x[0];
                return c;
            }
            else
            {
                temp1 = new ComplexNumber[N / 2]; // even
                temp2 = new ComplexNumber[N / 2];  // odd

                // initialize the intermediary products
                for (int i = 0; i < N / 2; i++)
                {
                    temp1[i] = x[2 * i];
                    temp2[i] = x[2 * i + 1];
                }

                // recursively execute DFT
                f1 = DITFFT(temp1);
                f2 = DITFFT(temp2);

                // Twiddle factor exp(-j*2*pi*i/N) is applied to the odd half before the butterfly
                // combines the two halves.
                for (int i = 0; i < N / 2; i++)
                    f2[i] = f2[i] * ComplexMath.ExpJ(-2 * Math.PI * Convert.ToDouble(i) / Convert.ToDouble(N));

                for (int i = 0; i < N / 2; i++)
                {
                    // Butterfly: the first half gets the even part plus the odd part, the second
                    // half gets the even part minus the odd part.
                    c[i] = f1[i] + f2[i];
                    c[i + N / 2] = f1[i] - f2[i];
                }
                return c;
            }
        }

        /// <summary>
        /// Generates a reflection matrix of the desired size
        /// </summary>
        /// <returns>A reflection matrix</returns>
        public static ComplexMatrix ReflectionMatrix(int rank)
        {
            ComplexMatrix matrix = new ComplexMatrix(rank, rank);

            for (int i = 0; i < rank; i++)
            {
                // Ones lie on the anti-diagonal, so multiplying by this matrix reverses row or
                // column order; all other elements are zero.
                matrix[i, rank-i-1] = ComplexMath.GetNumber(1, 0);
            }

            return matrix;
        }

        /// <summary>Converts an unknown matrix to a form readable by a human</summary>
        public static StringBuilder[] MatrixToString(ComplexMatrix X, string decplaces)
        {
            // allocate a string[] that equals the number of separated data values in
            //  each value in the matrix: A.NumRows = mag(sizeof(num))
            StringBuilder[] output = new StringBuilder[2];
            // output[0] collects real parts and output[1] collects imaginary parts, each with
            // tab-separated columns and CRLF-ended rows.
            output[0] = new StringBuilder();
            output[1] = new StringBuilder();

            // convert matrix to a display format: string
            for (int i = 0; i < X.NumRows; i++)
            {
                for (int j = 0; j < X.NumCols; j++)
                {
                    output[0].Append(X[i, j].Real.ToString(decplaces) + "\t");
                    output[1].Append(X[i, j].Imag.ToString(decplaces) + "\t");
                }

                output[0].Append("\r\n");
                output[1].Append("\r\n");
            }
            return output;
        }

        /// <summary>Converts an unknown matrix to a form readable by a human</summary>
        public static StringBuilder[] MatrixToString(ComplexMatrix X)
        {
            // "E6" gives scientific notation with six decimal places.
            return MatrixToString(X, "E6");
        }
    }
}
