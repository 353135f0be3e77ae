using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// Main header block (type 0) of a CDM-6/15/30/45 dataset: the PD parameters that describe its PRPD tables.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public stPDParameters PDParameters;
    }
}
