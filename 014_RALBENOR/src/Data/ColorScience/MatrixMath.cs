using System;

namespace RALBENOR.Data.ColorScience
{
    /// <summary>
    /// Provides static methods for basic linear algebra operations on 2D matrices.
    /// </summary>
    public static class MatrixMath
    {
        /// <summary>
        /// Transposes the given matrix, swapping its rows and columns.
        /// </summary>
        /// <param name="matrix">The matrix to transpose, represented as a two-dimensional array of doubles.</param>
        /// <returns>
        /// A new two-dimensional array of doubles representing the transposed matrix, where the rows and columns of the original matrix have been swapped.
        /// </returns>
        public static double[,] Transpose(double[,] matrix)
        {
            // Dimension 0 is rows and dimension 1 is columns, so a 2 by 3 matrix becomes 3 by 2.
            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);
            var result = new double[cols, rows];

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                {
                    result[j, i] = matrix[i, j];
                }
            }

            return result;
        }

        /// <summary>
        /// Multiplies two matrices together.
        /// </summary>
        /// <param name="a">The first matrix.</param>
        /// <param name="b">The second matrix.</param>
        /// <returns>A new matrix that is the product of <paramref name="a"/> and <paramref name="b"/>.</returns>
        public static double[,] Multiply(double[,] a, double[,] b)
        {
            var aRows = a.GetLength(0);
            var aCols = a.GetLength(1);
            // The inner length is taken from a, so b must have at least aCols rows or indexing
            // throws.
            var bCols = b.GetLength(1);
            var result = new double[aRows, bCols];

            for (var i = 0; i < aRows; i++)
            {
                for (var j = 0; j < bCols; j++)
                {
                    double sum = 0;
                    // Standard row-by-column dot product; a 3 by 3 times 3 by 1 gives 3 by 1.
                    for (var k = 0; k < aCols; k++)
                    {
                        sum += a[i, k] * b[k, j];
                    }

                    result[i, j] = sum;
                }
            }

            return result;
        }

        /// <summary>
        /// Multiplies a matrix by a vector.
        /// </summary>
        /// <param name="matrix">The matrix to multiply.</param>
        /// <param name="vector">The vector to multiply.</param>
        /// <returns>A new vector that is the product of the matrix and vector.</returns>
        public static double[] MultiplyVector(double[,] matrix, double[] vector)
        {
            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);
            // Vector length must be at least the column count; extra entries are ignored.
            var result = new double[rows];

            for (var i = 0; i < rows; i++)
            {
                double sum = 0;
                for (var j = 0; j < cols; j++)
                {
                    sum += matrix[i, j] * vector[j];
                }

                result[i] = sum;
            }

            return result;
        }

        /// <summary>
        /// Calculates the inverse of a 3x3 matrix using Cramer's rule.
        /// </summary>
        /// <param name="m">The 3x3 matrix to invert.</param>
        /// <returns>A new matrix that is the inverse of the given matrix.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the matrix is singular and cannot be inverted (determinant close to 0).</exception>
        public static double[,] Inverse3x3(double[,] m)
        {
            // Only the top-left 3 by 3 is read, so larger arrays are silently truncated.
            var a = m[0, 0];
            var b = m[0, 1];
            var c = m[0, 2];
            var d = m[1, 0];
            var e = m[1, 1];
            var f = m[1, 2];
            var g = m[2, 0];
            var h = m[2, 1];
            var i = m[2, 2];

            // Cofactor expansion along the first row.
            var det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            // The absolute threshold of 1e-10 does not scale with the entries, so tiny but
            // invertible matrices are also rejected.
            if (Math.Abs(det) < 1e-10)
                throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
            var invDet = 1.0 / det;

            // Adjugate (transposed cofactors) scaled by 1/det.
            return new[,]
            {
                { (e * i - f * h) * invDet, (c * h - b * i) * invDet, (b * f - c * e) * invDet },
                { (f * g - d * i) * invDet, (a * i - c * g) * invDet, (c * d - a * f) * invDet },
                { (d * h - e * g) * invDet, (b * g - a * h) * invDet, (a * e - b * d) * invDet }
            };
        }
    }
}
