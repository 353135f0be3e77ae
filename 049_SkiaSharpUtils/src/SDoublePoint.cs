/*
 * Immutable point of two doubles that SChart plots for a series.
 */
namespace SkiaSharpUtils
{
    public struct SDoublePoint
    {
        public SDoublePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
