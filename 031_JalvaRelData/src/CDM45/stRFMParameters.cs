using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// One reflectogram (TDR) record of a CDM-15/30/45 header: the channel it was taken on and its point count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stRFMParameters
    {
        public byte NumChan;
        public uint SizeRFM;
    }
}
