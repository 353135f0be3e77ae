/*
 * Holds the box, peak, count and phase bounds that decide which located results are shown; they
 * are set together by the constructor and can be changed one at a time afterwards.
 */
namespace TR60.Core
{
    /// <summary>
    /// Display window over located results: the box, the peak range, the result count and the
    /// phase range that are shown.
    /// </summary>
    public class ResultController
    {
        /// <summary>
        /// Each argument is stored unchanged in the property of the same name; nothing orders a
        /// minimum below its maximum or checks Count.
        /// </summary>
        public ResultController(double minX, double minY, double minZ, double maxX, double maxY, double maxZ,
                                double minPeak, double maxPeak, int count, double minPhase, double maxPhase)
        {
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
            MinPeak = minPeak;
            MaxPeak = maxPeak;
            Count = count;
            MinPhase = minPhase;
            MaxPhase = maxPhase;
        }

        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
        public double MinPeak { get; set; }
        public double MaxPeak { get; set; }
        public int Count { get; set; }
        public double MinPhase { get; set; }
        public double MaxPhase { get; set; }
    }
}
