using System.Runtime.InteropServices;

namespace JalvaRel.Data.Standard.IRT
{
    /// <summary>
    /// Thermogram header: size in pixels, the zones whose alarms are on, their warning and alarm temperatures, and
    /// the zone (0..3) of each pixel, two bits per column in ROW[y] (column x in bits 2x and 2x + 1).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_IRT_HDR
    {
        public ushort W;
        public ushort H;
        public T_IRT_ENABLES Enables;
        public T_IRT_TEMPERATURE TEMPERATURE;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = T_IRT_FILE.MaxHeight)]
        public ulong[] ROW;
    }
}
