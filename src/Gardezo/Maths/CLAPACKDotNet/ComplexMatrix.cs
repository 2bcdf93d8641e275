using System;
using System.Collections;
using System.Collections.Generic;

using Mirotix.Platform;

namespace Gardezo.Maths.CLAPACKDotNet
{
    /// <summary>
    /// Array of complex numbers in a 2D matrix  
    /// </summary>
    public class ComplexMatrix
    {
        // instance variables
        private ComplexNumber[,] m_dataArray;

        /// <summary> Builds a column vector </summary>
        public ComplexMatrix(ICollection<ComplexNumber> vect)
        {
            // allocate memory
            m_dataArray = new ComplexNumber[vect.Count, 1];
            // The collection's enumeration order sets the row order, so row i holds the i-th
            // element enumerated; an empty collection gives a 0 x 1 matrix.
            int i = 0;

            // store the column vector
            foreach (ComplexNumber number in vect)
            {
                m_dataArray[i++, 0] = number;
            }
        }

        /// <summary> Builds a matrix of row length "nrows" and column length "ncols"</summary>
        public ComplexMatrix(int nrows, int ncols)
        {
            // allocate memory
            m_dataArray = new ComplexNumber[nrows, ncols];

            // Every element starts at zero, so callers such as the operators and ReflectionMatrix
            // rely on unset entries being 0 + 0j.
            for (int row = 0; row < this.NumRows; row++)
            {
                for (int col = 0; col < this.NumCols; col++)
                    m_dataArray[row, col] = ComplexMath.GetNumber(0.0, 0.0);
            }
        }

        /// <summary>
        /// Rows are the first dimension of the backing array; a column vector built from a
        /// collection has NumRows equal to its Count.
        /// </summary>
        public int NumRows
        {
            get { return m_dataArray.GetLength(0); }
        }

        public int NumCols
        {
            get { return m_dataArray.GetLength(1); }
        }

        /// <summary>
        /// No bounds check beyond the array's own, so out-of-range indices throw
        /// IndexOutOfRangeException.
        /// </summary>
        public ComplexNumber this[int i, int j]
        {
            get { return m_dataArray[i, j]; }
            set { m_dataArray[i, j] = value; }
        }

        /// <summary>Overloads the addition operator</summary>
        public static ComplexMatrix operator +(ComplexMatrix X, ComplexMatrix Y)
        {
            // Both operands must have identical row and column counts, otherwise ArgumentException
            // is thrown before any element is touched.
            ComplexMatrix Z;

            // see if the matricies are the same size
            if ((X.NumRows == Y.NumRows) && (X.NumCols == Y.NumCols))
                Z = new ComplexMatrix(X.NumRows, X.NumCols);
            else
                throw new ArgumentException("Matrix sum:  Matrices have incompatible dimensions.");

            // perform the addition
            for (int row = 0; row < X.NumRows; row++)
            {
                for (int col = 0; col < X.NumCols; col++)
                    Z[row, col] = X[row, col] + Y[row, col];
            }

            return Z;
        }

        /// <summary>Overloads the subtraction operator</summary>
        public static ComplexMatrix operator -(ComplexMatrix X, ComplexMatrix Y)
        {
            // Result is X minus Y element by element, so operand order matters; sizes must match
            // exactly.
            ComplexMatrix Z;

            // see if the matricies are the same size
            if ((X.NumRows == Y.NumRows) && (X.NumCols == Y.NumCols))
                Z = new ComplexMatrix(X.NumRows, X.NumCols);
            else
                throw new ArgumentException("Matrix subraction:  Matrices have incompatible dimensions.");

            // perform the subtraction
            for (int row = 0; row < X.NumRows; row++)
            {
                for (int col = 0; col < X.NumCols; col++)
                    Z[row, col] = X[row, col] - Y[row, col];
            }

            return Z;
        }

        /// <summary>Overloads the matrix multiplication operator</summary>
        public static ComplexMatrix operator *(ComplexMatrix X, ComplexMatrix Y)
        {
            // make sure the matrices are the proper size
            if (X.NumCols != Y.NumRows)
                throw new ArgumentException("Matrix multiplication: " +
                                            "Matrices have incompatible dimensions.");

            // perform the multiplication using "CLAPACK.MatrixMultiply"
            ComplexMatrix Z = new ComplexMatrix(X.NumRows, Y.NumCols);
            // Z is passed in zero-filled, and the two GetNumber(1.0, 0.0) values are the scale
            // factors for the product and for Z, so the result is 1*X*Y + 1*0; the 'N' flags ask
            // for no transpose of either operand.
            return CLAPACK.MatrixMultiply(X, Y, Z, 'N', 'N',
                                          ComplexMath.GetNumber(1.0, 0.0), ComplexMath.GetNumber(1.0, 0.0));
        }

        /// <summary>Multipies a real number by every element in a complex matrix</summary>
        public static ComplexMatrix operator *(double k, ComplexMatrix Y)
        {
            // The scalar is applied on the right of each element, giving a new matrix and leaving
            // Y unchanged.
            ComplexMatrix Z = new ComplexMatrix(Y.NumRows, Y.NumCols);

            for (int row = 0; row < Y.NumRows; row++)
            {
                for (int col = 0; col < Y.NumCols; col++)
                    Z[row, col] = Y[row, col] * k;
            }

            return Z;
        }

        /// <summary>Multiplies a complex number by every element in a complex matrix</summary>
        public static ComplexMatrix operator *(ComplexNumber k, ComplexMatrix Y)
        {
            // Each element is multiplied as Y[row, col] * k, so the result is a new matrix and Y
            // is not modified.
            ComplexMatrix Z = new ComplexMatrix(Y.NumRows, Y.NumCols);

            for (int row = 0; row < Y.NumRows; row++)
            {
                for (int col = 0; col < Y.NumCols; col++)
                    Z[row, col] = Y[row, col] * k;
            }

            return Z;
        }
    }
}
