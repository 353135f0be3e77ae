using System.Collections.Generic;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Arrival time differences between two channels, one pair per discharge seen on both.
    /// </summary>
    public class GisResultDiff
    {
        public List<GisResultPair> Items { get; } = new List<GisResultPair>();
    }
}
