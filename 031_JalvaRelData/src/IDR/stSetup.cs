using System.Runtime.InteropServices;

namespace JalvaRel.Data.IDR
{
    /// <summary>
    /// Setup of an IDR-10 (its complex config): the channels' setup and their calibration. Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetup
    {
        public stPDSetupInfo PDSetupInfo;

        public stCalibration Calibration;
    }
}
