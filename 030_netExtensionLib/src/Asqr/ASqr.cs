using System;

namespace netExtensionLib.Asqr
{
    /// <summary>
    /// Least-squares polynomial approximation y = c0 + c1·x + ... + c(m-1)·x^(m-1) of the points
    /// data[0, i] (x), data[1, i] (y), i &lt; count. m = 2 is a straight line.
    /// </summary>
    public class ASqr
    {
        private readonly double[] _coefficients;
        private readonly double _x0;
        private readonly double _xScale;
        private readonly double _yScale;

        /// <param name="xScale">x is taken as x·xScale</param>
        /// <param name="yScale">y is taken as y·yScale; Fi returns the unscaled value</param>
        /// <param name="weight">weight of every point</param>
        public ASqr(double[,] data, int count, double xScale = 1, double yScale = 1, double weight = 1, int m = 2)
        {
            _xScale = xScale;
            _yScale = yScale;
            // x is centred on its mean, so large arguments (ticks) keep their precision.
            double sum = 0;
            for (int i = 0; i < count; i++)
                sum += data[0, i] * xScale;
            _x0 = count > 0 ? sum / count : 0;

            // Normal equations A·c = b.
            var a = new double[m, m + 1];
            for (int i = 0; i < count; i++)
            {
                double x = data[0, i] * xScale - _x0;
                double y = data[1, i] * yScale;
                for (int r = 0; r < m; r++)
                {
                    for (int c = 0; c < m; c++)
                        a[r, c] += weight * Math.Pow(x, r + c);
                    a[r, m] += weight * y * Math.Pow(x, r);
                }
            }
            _coefficients = Solve(a, m);
        }

        /// <summary>
        /// Gauss elimination with partial pivoting; a singular system gives NaN coefficients.
        /// </summary>
        private static double[] Solve(double[,] a, int m)
        {
            for (int col = 0; col < m; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < m; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                        pivot = r;
                for (int c = 0; c <= m; c++)
                {
                    double t = a[col, c];
                    a[col, c] = a[pivot, c];
                    a[pivot, c] = t;
                }
                for (int r = 0; r < m; r++)
                {
                    if (r == col)
                        continue;
                    double f = a[r, col] / a[col, col];
                    for (int c = col; c <= m; c++)
                        a[r, c] -= f * a[col, c];
                }
            }
            var result = new double[m];
            for (int i = 0; i < m; i++)
                result[i] = a[i, m] / a[i, i];
            return result;
        }

        /// <summary>
        /// The approximating polynomial at x.
        /// </summary>
        public double Fi(double x)
        {
            double t = x * _xScale - _x0, y = 0, p = 1;
            foreach (var c in _coefficients)
            {
                y += c * p;
                p *= t;
            }
            return y / _yScale;
        }
    }
}
