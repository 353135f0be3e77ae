using System.Runtime.InteropServices;

namespace JalvaRel.Data.I3
{
    /// <summary>
    /// The size of a 3I's PRPD table (block 3: ushort[phase_cells, ampl_cells]).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPrpdInfo
    {
        public ushort phase_cells;
        public ushort ampl_cells;
    }
}
