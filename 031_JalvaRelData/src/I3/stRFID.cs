using System.Runtime.InteropServices;

namespace JalvaRel.Data.I3
{
    /// <summary>
    /// An RFID tag of a 3I route point: its nameplate, code page 1251, fields separated by '\', zero-padded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stRFID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] Nameplate;
    }
}
