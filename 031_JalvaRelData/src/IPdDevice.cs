using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The PD data of one device: its channels of pulses and its PRPD matrices.
    /// </summary>
    public interface IPdDevice<T> : IEnumerable<PdChannel<T>> where T : IComplexPulse
    {
        MatrixCollection Matrix { get; }

        /// <summary>
        /// Mains period in seconds (0.02 at 50 Hz).
        /// </summary>
        double Period { get; }
        CommonDataModel.AppendixCollection Appendix { get; }
        /// <summary>
        /// The matrix the dataset was received in; null when it came as pulses.
        /// </summary>
        CommonDataModel.TransportMatrix TransportMatrixSource { get; }
        object Tag { get; }
    }
}
