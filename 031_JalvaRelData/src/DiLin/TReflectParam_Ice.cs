using System.Runtime.InteropServices;

namespace JalvaRel.Data.DiLin
{
    /// <summary>
    /// A DiLin waveform: its sampling frequency (Hz), its sample count and its reflection zones (zero length: none).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TReflectParam_Ice
    {
        public const int ZoneCount = 8;

        public uint adc_freq;
        public uint SizeRFM;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ZoneCount)]
        public TImageParam_Ice[] Image_param;
    }
}
