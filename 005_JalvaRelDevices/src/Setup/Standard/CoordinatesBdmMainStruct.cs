using System.Runtime.InteropServices;

namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Cell of the BDMMain scheme grid (X column, Y row) and layer Z.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CoordinatesBdmMainStruct
    {
        public byte X;
        public byte Y;
        public byte Z;
    }
}
