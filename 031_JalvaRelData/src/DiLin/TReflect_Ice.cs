using System.Runtime.InteropServices;

namespace JalvaRel.Data.DiLin
{
    /// <summary>
    /// Header of a DiLin line-reflectometer record (raw data DLinWave), the layout this library gives it
    /// (little-endian, packed): ChannelCount channels. After it, in channel and then waveform-type order, SizeRFM
    /// floats follow for each waveform type whose bit is set in the channel's Mode_save_RFM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TReflect_Ice
    {
        public const int ChannelCount = 4;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public TReflectChannel_Ice[] Channel_param;
    }
}
