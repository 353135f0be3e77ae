using System.Runtime.InteropServices;

namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// A text label of the scheme: three lines of up to 19 characters (code page 1251, zero padded) and its position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ElementTextBdmMainStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] TextUp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] TextCenter;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] TextDown;
        public CoordinatesBdmMainStruct Coordinates;
    }
}
