using System.Runtime.InteropServices;
using JalvaRel.Data.CDM45;

namespace JalvaRel.Data.CDM30
{
    /// <summary>
    /// Setup of a CDM-30 (and CDM-15): CDM45.stSetup with 30 channels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetup
    {
        public stPDSetupInfo PDSetupInfo;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = stPDParameters.ChannelCount)]
        public stPDCalibration[] PDCalibration;

        public stScheme Scheme;
    }
}
