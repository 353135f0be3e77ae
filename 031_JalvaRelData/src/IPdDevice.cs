using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The PD data of one device: its channels of pulses and its PRPD matrices.
    /// </summary>
    public interface IPdDevice<T> : IEnumerable<PdChannel<T>> where T : IComplexPulse
    {
        MatrixCollection Matrix { get; }
    }
}
