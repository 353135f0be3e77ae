using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// An element (cable) of a CDM-6/15/30/45 scheme: its name, code page 1251, zero-terminated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSchemeElement
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] cablename;
    }
}
