using System.Runtime.InteropServices;

namespace JalvaRel.Data.I3
{
    /// <summary>
    /// Header block (type 0) of a 3I measurement. Little-endian, packed: its date (year from 2000, month, day), the
    /// setup it measured with, the acoustic
    /// and TEV frequencies (kHz), each of the two channels' level (E) and pulse count (N), the line (A, B) that turns
    /// a channel's 16-bit samples (blocks 1 and 2) into its units, the PRPD table size and the channels' top levels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stParameters
    {
        public const int ChannelCount = 2;

        public byte Year;
        public byte Month;
        public byte Day;

        public stSetup setup;
        public float ACkHz;
        public float TEVkHz;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public float[] E;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public int[] N;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public float[] A;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public float[] B;

        public stPrpdInfo Prpd;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public float[] E_MAX;
    }
}
