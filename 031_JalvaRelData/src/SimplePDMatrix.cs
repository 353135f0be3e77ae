namespace JalvaRel.Data
{
    /// <summary>
    /// A PRPD matrix as plain counts: Mx phase cells over one period by My amplitude cells from Min to Max.
    /// </summary>
    public class SimplePDMatrix
    {
        public SimplePDMatrix(int mx, int my)
        {
            Mx = mx;
            My = my;
            Matrix = new double[mx, my];
        }

        public int Mx { get; }

        public int My { get; }

        public double[,] Matrix { get; }

        public double Min { get; set; }

        public double Max { get; set; }

        /// <summary>
        /// Maps value from min..max onto minScale..maxScale linearly, clamped to that range (minScale when
        /// min equals max).
        /// </summary>
        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(result) || double.IsInfinity(result)) return minScale;
            if (result < minScale) return minScale;
            if (result > maxScale) return maxScale;
            return result;
        }
    }
}
