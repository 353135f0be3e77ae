using System.Runtime.InteropServices;

namespace JalvaRel.Data.DiLin
{
    /// <summary>
    /// A DiLin channel: which waveform types it saved (bit n: type n) and the parameters of each type (current,
    /// base, dynamic).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TReflectChannel_Ice
    {
        public const int TypeCount = 3;

        public uint Mode_save_RFM;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = TypeCount)]
        public TReflectParam_Ice[] Reflect_param;
    }
}
