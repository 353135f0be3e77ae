using System.Runtime.InteropServices;

namespace JalvaRel.Data.DimLoc
{
    /// <summary>
    /// Header block (type 0) of a DIMLOC dataset. Little-endian, packed: the kind of measurement (MeasTypes), the
    /// pulses in the data and the samples per pulse (below 32: PD pulses; otherwise an acoustic record, block 2,
    /// 16-bit samples), the measured frequency (Hz), energy (PDI, or the acoustic amplitude) and Q02 (or the
    /// excess / dB(AE) level), the samples before the trigger, the mains phase at the trigger (degrees) and the sampling
    /// rate of an acoustic record, whether
    /// a frequency scan starts at 200 MHz (non-zero) or 45 MHz, and the user's note (code page 1251).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stParameters
    {
        public byte MeasType;
        public uint Pulses;
        public ushort PulseLen;
        public float Frequency;
        public float Energy;
        public float Q02;
        public int PreTrigger;
        public float TriggerPhase;
        public int SamplingRate;
        public byte StartFreq_45_or_200;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Hint;

        /// <summary>
        /// The mains phase at the first acoustic sample (degrees, 0..360): the trigger's, less the samples before it.
        /// </summary>
        public double GetAcOffset()
        {
            var before = SamplingRate > 0 ? PreTrigger / (double)SamplingRate : 0;
            var phase = (TriggerPhase - before * Frequency * 360) % 360;
            return phase < 0 ? phase + 360 : phase;
        }
    }
}
