using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// A channel's cable in a CDM-6/15/30/45 setup: its propagation factor (thousandths) and length (m).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stCableParameters
    {
        public ushort Ku;
        public float CableLenth;
    }
}
