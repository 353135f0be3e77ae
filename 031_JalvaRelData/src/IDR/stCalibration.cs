using System.Runtime.InteropServices;

namespace JalvaRel.Data.IDR
{
    /// <summary>
    /// The calibration part of an IDR-10 setup: one status per channel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stCalibration
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = stPDParameters.ChannelCount)]
        public stPDCalibration[] PDCalibration;
    }
}
