using System;
using JalvaRel.Data;

namespace Jalvarel.Expert.Kernel.Interfaces
{
    /// <summary>
    /// A plain signal value with an id (-1 for a computed point).
    /// </summary>
    public sealed class SimpleSignal : ISignalValue
    {
        public SimpleSignal(int id, DateTime time, double value)
        {
            Id = id;
            Time = time;
            Value = value;
        }

        public int Id { get; }
        public DateTime Time { get; }
        public double Value { get; }
        public int State { get; set; }
    }
}
