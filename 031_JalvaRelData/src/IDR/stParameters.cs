using System.Runtime.InteropServices;

namespace JalvaRel.Data.IDR
{
    /// <summary>
    /// Header block (type 0) of an IDR-10 dataset: the PD parameters of its three channels. Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public stPDParameters PDParameters;
    }
}
