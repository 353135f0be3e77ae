using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// Setup of a CDM-6/15/30/45 (its configuration block, type above 65535): the channels' setup and the plant
    /// scheme of the elements (cables) that channels measure. Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetup
    {
        public stPDSetupInfo PDSetupInfo;

        public stScheme Scheme;
    }
}
