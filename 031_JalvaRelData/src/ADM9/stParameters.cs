using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.ADM9
{
    /// <summary>
    /// Header of an ADM9 acoustic dataset, the layout this library gives it (little-endian, packed): sampling rate
    /// (Hz), mains frequency (Hz), enabled channels (bit n: channel n of 9), mV per count and the mains phase at the
    /// record start (degrees). It carries no location data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public uint SamplingRate;
        public float Frequency;
        public ushort ChannelMask;
        public float AmplitudeScale;
        public float PhaseOffset;

        /// <summary>
        /// The channels of the cycles (see AcousticCycles).
        /// </summary>
        public AcousticDevice GetData(IEnumerable<Tuple<int, byte[]>> cycles)
        {
            return AcousticCycles.Decode(cycles, SamplingRate, Frequency, PhaseOffset, ChannelMask, AmplitudeScale);
        }
    }
}
