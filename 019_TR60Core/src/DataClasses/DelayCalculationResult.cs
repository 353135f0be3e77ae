using System.Collections.Generic;

namespace TR60.Core
{
    /// <summary>
    /// Delays over the grid: indices run 0..maxx, 0..maxy, 0..maxz and an index times multiplier
    /// is the position in metres.
    /// </summary>
    public class DelayCalculationResult
    {
        public double maxx { get; set; }
        public double maxy { get; set; }
        public double maxz { get; set; }
        public double multiplier { get; set; }
        public List<DelayCalculationResultItem> Items { get; set; } = new List<DelayCalculationResultItem>();
    }
}
