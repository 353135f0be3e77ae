using System.Runtime.InteropServices;

namespace JalvaRel.Data.DiLin
{
    /// <summary>
    /// A reflection zone of a DiLin waveform: its first sample and its length in samples.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TImageParam_Ice
    {
        public uint image_start;
        public uint image_len;
    }
}
