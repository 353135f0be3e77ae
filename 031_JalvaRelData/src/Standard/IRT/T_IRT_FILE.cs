using System.Runtime.InteropServices;

namespace JalvaRel.Data.Standard.IRT
{
    /// <summary>
    /// A thermogram record (raw data item 0), the layout this library gives it (little-endian, packed): the header,
    /// then the temperatures (°C) of the W × H pixels row by row (room for MaxWidth × MaxHeight).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_IRT_FILE
    {
        public const int MaxWidth = 32, MaxHeight = 24;

        public T_IRT_HDR HDR;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxWidth * MaxHeight)]
        public float[] MATRIX;
    }
}
