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

        PdDeviceAttributes Attributes { get; }
        int MaxChannels { get; }
        int SyncType { get; }

        /// <summary>
        /// Phase shift of the device's synchronisation (degrees), and the user's own value for the dataset if set.
        /// </summary>
        double PhaseShift { get; }
        double? PhaseShiftCustom { get; }
        PdWaveform Waveform { get; }

        /// <summary>
        /// Sampling period of the pulse forms, ns.
        /// </summary>
        double WaveformSamplingPeriod { get; }

        /// <summary>
        /// The pulse forms were read into the pulses already (no PdWaveform block left to unpack).
        /// </summary>
        bool WaveformsLoaded { get; }
    }
}
