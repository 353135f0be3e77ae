using System;

namespace netExtensionLib.Equations
{
    /// <summary>
    /// Newton's method for a system of n equations in n unknowns, with the Jacobian taken by finite
    /// differences.
    /// </summary>
    public class NewtonMethod
    {
        /// <summary>
        /// Convergence: the iteration stops when no unknown moves by more than Eps.
        /// </summary>
        public static double Eps { get; set; } = 1e-6;

        /// <summary>
        /// A step moving an unknown by more than this counts as divergence.
        /// </summary>
        public double AbsDeltaThreshold { get; set; } = double.MaxValue;

        /// <summary>
        /// Returns the last estimate; iterations is maxIterations when the method did not converge
        /// (too many steps, a singular Jacobian or a diverging step).
        /// </summary>
        public double[] Solve(NewtonEquation[] equations, double[] start, int maxIterations, out int iterations)
        {
            int n = equations.Length;
            var x = (double[])start.Clone();
            for (iterations = 0; iterations < maxIterations; iterations++)
            {
                var f = new double[n];
                for (int i = 0; i < n; i++)
                    f[i] = equations[i](x);
                var jacobian = new double[n, n];
                for (int j = 0; j < n; j++)
                {
                    var h = 1e-7 * Math.Max(1, Math.Abs(x[j]));
                    var xh = (double[])x.Clone();
                    xh[j] += h;
                    for (int i = 0; i < n; i++)
                        jacobian[i, j] = (equations[i](xh) - f[i]) / h;
                }
                var delta = SolveLinear(jacobian, f);
                if (delta == null)
                    break;
                double max = 0;
                for (int i = 0; i < n; i++)
                {
                    x[i] -= delta[i];
                    max = Math.Max(max, Math.Abs(delta[i]));
                }
                if (double.IsNaN(max) || max > AbsDeltaThreshold)
                    break;
                if (max < Eps)
                    return x;
            }
            iterations = maxIterations;
            return x;
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting; null for a singular matrix.
        /// </summary>
        public static double[] SolveLinear(double[,] a, double[] b)
        {
            int n = b.Length;
            var m = (double[,])a.Clone();
            var r = (double[])b.Clone();
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                    if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col]))
                        pivot = row;
                if (Math.Abs(m[pivot, col]) < 1e-15)
                    return null;
                for (int k = 0; k < n; k++)
                {
                    var t = m[col, k]; m[col, k] = m[pivot, k]; m[pivot, k] = t;
                }
                var tr = r[col]; r[col] = r[pivot]; r[pivot] = tr;
                for (int row = col + 1; row < n; row++)
                {
                    var factor = m[row, col] / m[col, col];
                    for (int k = col; k < n; k++)
                        m[row, k] -= factor * m[col, k];
                    r[row] -= factor * r[col];
                }
            }
            var x = new double[n];
            for (int row = n - 1; row >= 0; row--)
            {
                var sum = r[row];
                for (int k = row + 1; k < n; k++)
                    sum -= m[row, k] * x[k];
                x[row] = sum / m[row, row];
            }
            return x;
        }
    }
}
