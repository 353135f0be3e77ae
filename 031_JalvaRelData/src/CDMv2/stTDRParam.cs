using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// Header of a CDM dataset's reflectogram block (type 8), the layout this library gives it (little-endian,
    /// packed): the channel (one-based), samples per reflectogram (SizeRFM) and their count (CountRFM), the sample
    /// period dt (s), mV per stored count (Coeff), the positive and negative trigger areas' phase ranges (tenths of a
    /// degree) and trigger levels (counts). CountRFM reflectograms of SizeRFM 16-bit counts follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stTDRParam
    {
        public ushort NumChan;
        public ushort SizeRFM;
        public ushort CountRFM;
        public float dt;
        public float Coeff;
        public ushort StartPhasePos;
        public ushort EndPhasePos;
        public ushort StartPhaseNeg;
        public ushort EndPhaseNeg;
        public short TriggerPos;
        public short TriggerNeg;
    }
}
