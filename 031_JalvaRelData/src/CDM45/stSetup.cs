using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// Setup of a CDM-45 (the configuration block, type above 65535, and the device's complex config): the
    /// channels' setup, their calibration state and the scheme of the plant's elements (cables) that channels name.
    /// Little-endian, packed; CDM30.stSetup has the same layout for 30 channels.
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
