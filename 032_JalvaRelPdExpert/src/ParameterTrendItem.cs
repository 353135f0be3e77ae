using System;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A value of a ParameterTrend at a time.
    /// </summary>
    public class ParameterTrendItem
    {
        public ParameterTrendItem(DateTime time, double value)
        {
            Time = time;
            Value = value;
        }

        public DateTime Time { get; }

        public double Value { get; }
    }
}
