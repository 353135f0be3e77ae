using System.Runtime.InteropServices;

namespace JalvaRel.Data.R2200
{
    /// <summary>
    /// Header of an R2200 reflectogram (block 2): sampling frequency (Hz), points per pulse (SizeRFM) and pulses
    /// (CountRFM), the sensor's sensitivity, the phase shift of the measurement (degrees) and the channel's phase
    /// (ChannelPhase), the amplifier's initial gain (dB) and gain step, and how the data block (block 3) is cut:
    /// CountBlocks parts of BlockRFMLen bytes, each deflate-packed when its TypeBlock is non-zero. The first part
    /// holds two bytes per pulse (sine period, phase sector of 7.5 degrees), the others the pulses' 16-bit samples.
    /// Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParamsRFM
    {
        public const int MaxBlocks = 16;

        public double Freq;
        public uint SizeRFM;
        public uint CountRFM;
        public float ChannelSensitivity;
        public float PhShift;
        public byte CHPhase;
        public float BegShiftDbKu;
        public int KoefUsil;
        public int CountBlocks;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxBlocks)]
        public uint[] BlockRFMLen;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxBlocks)]
        public byte[] TypeBlock;
    }
}
