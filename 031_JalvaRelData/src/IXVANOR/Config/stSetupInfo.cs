using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR.Config
{
    /// <summary>
    /// The general part of an IXVANOR-class device setup: how many devices share its fibre line, and whether it is
    /// the line's master (ClientServer[0] above 0) or a slave.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetupInfo
    {
        public byte FiberOpticCountDev;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ClientServer;
    }
}
