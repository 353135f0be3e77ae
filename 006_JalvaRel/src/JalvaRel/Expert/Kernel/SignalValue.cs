/*
 * A mutable signal sample; the copying constructor takes State and Value from another sample but
 * uses the given time instead of the source's time.
 */
using JalvaRel.Data;
using System;

namespace Jalvarel.Expert.Kernel
{
    public sealed class SignalValue : ISignalValue
    {
        public SignalValue()
        {

        }

        public SignalValue(ISignalValue source, DateTime time) : this()
        {
            State = source.State;
            Time = time;
            Value = source.Value;
        }

        public int State { get; set; }
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }
}
