/*
 * Immutable record of one value for an address: a number, an integer state and a timestamp, all
 * set by the constructor.
 */
using System;

namespace JalvaRel.Reporting
{
    public class ValueToWrite
    {
        public ValueToWrite(ushort address, double value, int state, DateTime time)
        {
            Address = address;
            Value = value;
            State = state;
            Time = time;
        }

        public double Value { get; private set; }
        public int State { get; private set; }
        public DateTime Time { get; private set; }
        public ushort Address { get; private set; }
    }
}
