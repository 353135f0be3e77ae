using System.Runtime.InteropServices;

namespace JalvaRel.Data.IDR
{
    /// <summary>
    /// A channel's calibration status in an IDR-10 setup: bit n set tells channel n calibrated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDCalibration
    {
        public ushort Status;
    }
}
