using System.Runtime.InteropServices;

namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// One scheme cell: its element type and position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ElementBdmMainStruct
    {
        public ElementTypeBdmMainStruct Type;
        public CoordinatesBdmMainStruct Coordinates;
    }
}
