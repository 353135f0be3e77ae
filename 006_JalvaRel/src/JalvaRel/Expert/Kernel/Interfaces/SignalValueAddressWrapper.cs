using System;
using JalvaRel.Data;

namespace Jalvarel.Expert.Kernel.Interfaces
{
    /// <summary>
    /// Presents a stored value as a value of the input flow at the given address.
    /// </summary>
    public sealed class SignalValueAddressWrapper : ISignalValueAddress
    {
        private readonly ISignalValue _value;

        public SignalValueAddressWrapper(ISignalValue value, uint address)
        {
            _value = value;
            Address = address;
        }

        public uint Address { get; }
        public DateTime Time => _value.Time;
        public double Value => _value.Value;
        public int State => _value.State;
    }
}
