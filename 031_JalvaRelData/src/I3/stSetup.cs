using System.Runtime.InteropServices;

namespace JalvaRel.Data.I3
{
    /// <summary>
    /// Setup of a 3I (its configuration block, and the copy in each measurement header). Little-endian, packed: the
    /// channel mode (DeviceChannelMode), the units and the scale of the display, the warning and alarm levels
    /// (0 none, 1-7 the levels of I3Browser.Thresholds), the buzzer, full (1) or short measurement, and the RFID tag
    /// last read (the point's nameplate).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetup
    {
        public DeviceChannelMode channelMode;
        public UnitModeType unitMode;
        public ScaleModeType scaleMode;
        public stThresholds thresholds;
        public byte buzzer_enable;
        public byte full_measure;
        public stRFID lastRFID;
    }
}
