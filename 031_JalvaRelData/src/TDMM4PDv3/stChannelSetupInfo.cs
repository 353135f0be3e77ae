using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM4PDv3
{
    /// <summary>
    /// Setup of one PD channel: on/off, phase, sensitivity, rated voltage, the frequency band in kHz
    /// (FreqLimts, thousandths of MHz) and the alarm thresholds P (tenths of dB for 1 and 2, pulses for
    /// 4 and 5) and PpC (pulses per cycle).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChannelSetupInfo
    {
        public byte On;
        public eCHPhase CHPhase;
        public float ChannelSensitivity;
        public float RatedVoltage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ushort[] FreqLimts;
        public byte EnableFreqFiltering;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public uint[] P;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public uint[] PpC;
    }
}
