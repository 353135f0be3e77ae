using System;

namespace netExtensionLib.Asqr
{
    /// <summary>
    /// Least-squares polynomial approximation of tabulated points (x in row 0, y in row 1).
    /// Fi(x) evaluates the fitted curve. The x axis is mapped onto [-1, 1] before fitting so the
    /// normal equations stay well conditioned.
    /// </summary>
    public class ASqr
    {
        private readonly double[] _coefficients;
        private readonly double _xMin;
        private readonly double _xMax;
        private readonly double _yScale;

        /// <param name="points">points[0, i] = x, points[1, i] = y</param>
        /// <param name="count">number of points used</param>
        /// <param name="weight">weight of every point in the sum of squares</param>
        /// <param name="xScale">factor applied to x before fitting</param>
        /// <param name="yScale">factor applied to y before fitting (undone by Fi)</param>
        /// <param name="order">number of polynomial coefficients (2: a straight line); lowered to count for few points</param>
        /// <summary>
        /// Straight line through the points, every point of weight 1.
        /// </summary>
        public ASqr(double[,] points, int count)
            : this(points, count, 1, 1, 1, 2)
        {
        }

        public ASqr(double[,] points, int count, double weight, double xScale, double yScale, int order)
        {
            int degree = Math.Max(0, Math.Min(order, count) - 1);
            _yScale = yScale == 0 ? 1 : yScale;
            XScale = xScale == 0 ? 1 : xScale;
            _xMin = double.MaxValue;
            _xMax = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                _xMin = Math.Min(_xMin, points[0, i] * XScale);
                _xMax = Math.Max(_xMax, points[0, i] * XScale);
            }

            int m = degree + 1;
            var a = new double[m, m + 1];
            for (int i = 0; i < count; i++)
            {
                var t = Normalize(points[0, i] * XScale);
                var y = points[1, i] * _yScale;
                var powers = new double[2 * m];
                powers[0] = 1;
                for (int p = 1; p < powers.Length; p++) powers[p] = powers[p - 1] * t;
                for (int r = 0; r < m; r++)
                {
                    for (int c = 0; c < m; c++) a[r, c] += weight * powers[r + c];
                    a[r, m] += weight * powers[r] * y;
                }
            }
            _coefficients = Solve(a, m);
        }

        private double XScale { get; }

        private double Normalize(double x)
        {
            if (_xMax <= _xMin) return 0;
            return 2 * (x - _xMin) / (_xMax - _xMin) - 1;
        }

        /// <summary>
        /// Value of the fitted polynomial at x.
        /// </summary>
        public double Fi(double x)
        {
            var t = Normalize(x * XScale);
            double result = 0;
            for (int i = _coefficients.Length - 1; i >= 0; i--)
                result = result * t + _coefficients[i];
            return result / _yScale;
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting; a singular column gets coefficient 0.
        /// </summary>
        private static double[] Solve(double[,] a, int m)
        {
            for (int col = 0; col < m; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < m; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                for (int c = 0; c <= m; c++)
                {
                    var tmp = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = tmp;
                }
                if (Math.Abs(a[col, col]) < 1e-12) continue;
                for (int r = 0; r < m; r++)
                {
                    if (r == col) continue;
                    var f = a[r, col] / a[col, col];
                    for (int c = col; c <= m; c++) a[r, c] -= f * a[col, c];
                }
            }
            var x = new double[m];
            for (int i = 0; i < m; i++)
                x[i] = Math.Abs(a[i, i]) < 1e-12 ? 0 : a[i, m] / a[i, i];
            return x;
        }
    }
}
