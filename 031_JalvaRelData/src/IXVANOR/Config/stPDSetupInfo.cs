using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR.Config
{
    /// <summary>
    /// The PD part of an IXVANOR-class device setup: its synchronisation kinds (bit 3: fibre sync) and the id of its
    /// fibre network.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDSetupInfo
    {
        public int SyncType;

        public ushort FiberNetID;
    }
}
