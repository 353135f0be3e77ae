/*
 * One historical value of a signal. ValueRound rounds to four decimals using Math.Round's default
 * midpoint rule, and ToString prints it.
 */
using System;

namespace JalvaRel.CommonObjects
{
    public sealed class HistoryItem
    {
        public DateTime Time { get; set; }
        public double Value { get; set; }
        public double ValueRound => Math.Round(Value, 4);
        public int State { get; set; }
        public long SignalId { get; set; }
        public override string ToString()
        {
            return $"{Time}: {ValueRound}";
        }
    }
}
