using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// One timed value of a signal with its state.
    /// </summary>
    public interface ISignalValue
    {
        DateTime Time { get; }
        double Value { get; }
        int State { get; }
    }
}
