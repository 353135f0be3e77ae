using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    public static class MatrixTools
    {
        /// <summary>
        /// Works in place, row by row. Each cell sees neighbours already smoothed before it and raw
        /// neighbours after it.
        /// </summary>
        public static void Interpolate(this float[,] matrix, float factor)
        {
            var mx = matrix.GetLength(0);
            var my = matrix.GetLength(1);

            for (int x = 0; x < mx; x++)
            {
                for (var y = 0; y < my; y++)
                {
                    InterpolateItem(matrix, x, y, mx, my, factor);
                }
            }
        }

        /// <summary>
        /// Blends the cell toward the mean of its nonzero in-range neighbours among the eight
        /// around it. Factor 0 keeps the cell, 1 replaces it. A cell of 0.2 with neighbours 0.6 and
        /// 1.0 and factor 0.5 becomes 0.5. A zero cell can be raised this way.
        /// </summary>
        public static void InterpolateItem( this float[,] matrix, int x, int y, int xl, int yl, float factor)
        {
            float sumNeigbours = 0;
            float neigbourCount = 0;

            float item;

            if (TryGetNeighbour(matrix, x + 1, y, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }

            if (TryGetNeighbour(matrix, x - 1, y, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }

            if (TryGetNeighbour(matrix, x, y + 1, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }

            if (TryGetNeighbour(matrix, x, y - 1, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }

            if (TryGetNeighbour(matrix, x + 1, y +1, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }

            if (TryGetNeighbour(matrix, x + 1, y - 1, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }

            if (TryGetNeighbour(matrix, x - 1, y + 1, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }


            if (TryGetNeighbour(matrix, x - 1, y - 1, xl, yl, out item))
            {
                sumNeigbours += item;
                neigbourCount++;
            }

            // When every neighbour is zero or out of range the cell is left unchanged.
            if (sumNeigbours == 0 || neigbourCount == 0)
            {
                return;
            }

            matrix[x, y] = matrix[x, y] * ( 1 - factor) + sumNeigbours / neigbourCount * factor;
        }

        /// <summary>
        /// Returns false, with item 0, for positions outside the matrix and for zero cells.
        /// </summary>
        private static bool TryGetNeighbour(float[,] matrix, int x, int y, int xl, int yl, out float item)
        {
            item = 0;
            if (x < 0 || y < 0 || x > xl - 1 || y > yl - 1)
            {
                return false;
            }
            
            if (matrix[x, y] == 0)
            {
                return false;
            }

            item = matrix[x, y];
            return true;
        }

        /// <summary>
        /// Smooths a density grid (PRPD colours) in place: each cell of the first width x height
        /// cells takes fx of the mean of its left and right neighbours and fy of the mean of those
        /// above and below (within the grid), the rest from itself, all from the values before
        /// the pass. A lone cell of 1 with factors 0.2 keeps 0.6 and gives 0.1 to each neighbour.
        /// </summary>
        public static void BilinearInterpolation(double[,] matrix, int width, int height, float fx, float fy)
        {
            var source = (double[,])matrix.Clone();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    var left = x > 0 ? source[x - 1, y] : 0;
                    var right = x < width - 1 ? source[x + 1, y] : 0;
                    var down = y > 0 ? source[x, y - 1] : 0;
                    var up = y < height - 1 ? source[x, y + 1] : 0;
                    matrix[x, y] = source[x, y] * (1 - fx - fy) + (left + right) / 2 * fx + (down + up) / 2 * fy;
                }
            }
        }

        /// <summary>
        /// The largest value of the up to eight cells around (x, y) within the first width x
        /// height cells; 0 when there is none.
        /// </summary>
        public static double GetMaxFromSurround(double[,] matrix, int x, int y, int width, int height)
        {
            double max = 0;
            for (int i = x - 1; i <= x + 1; i++)
                for (int j = y - 1; j <= y + 1; j++)
                    if ((i != x || j != y) && i >= 0 && j >= 0 && i < width && j < height)
                        max = System.Math.Max(max, matrix[i, j]);
            return max;
        }
    }
}
