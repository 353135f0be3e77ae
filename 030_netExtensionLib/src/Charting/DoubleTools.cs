/*
 * Maps a value linearly from one range onto another and clamps the result to the target range.
 */
namespace netExtensionLib.Charting
{
    internal static class DoubleTools
    {
        public static double Scale(this double value, double min, double max, double minScale, double maxScale)
        {
            double v = minScale + ((value - min) / (max - min) * (maxScale - minScale));
            // A zero-width source range gives NaN or infinity, which falls back to minScale; for
            // example, 5 in 0..10 mapped onto 100..200 gives 150.
            if (double.IsNaN(v) || double.IsInfinity(v)) { return minScale; }
            if (v < minScale) { return minScale; }
            if (v > maxScale) { return maxScale; }
            return v;
        }
    }
}
