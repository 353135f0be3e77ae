using System.Runtime.InteropServices;

namespace JalvaRel.Data.R2200
{
    /// <summary>
    /// The measurement settings of an R2200 as the device keeps them; the application hands them as they are to the
    /// device's configuration tool, which reads them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDSetupInfo
    {
        public const int Size = 64;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Size)]
        public byte[] Data;
    }
}
