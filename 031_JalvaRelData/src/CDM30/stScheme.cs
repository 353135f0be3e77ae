using System.Runtime.InteropServices;
using JalvaRel.Data.CDM45;

namespace JalvaRel.Data.CDM30
{
    /// <summary>
    /// The plant scheme of a CDM-30 setup: one element per channel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stScheme
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = stPDParameters.ChannelCount)]
        public stSchemeElement[] Elements;
    }
}
