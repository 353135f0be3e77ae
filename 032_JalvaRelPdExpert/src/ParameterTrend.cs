using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A value over time (one item a measurement).
    /// </summary>
    public class ParameterTrend
    {
        public List<ParameterTrendItem> Items { get; } = new List<ParameterTrendItem>();
    }
}
