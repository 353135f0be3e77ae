using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// A channel's calibration state in a CDM-15/30/45 setup (1: calibrated).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDCalibration
    {
        public byte Status;
    }
}
