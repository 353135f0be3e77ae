using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMS
{
    /// <summary>
    /// The transformer readings of an IXVANOR-S header: the transformer's temperatures and the air's (degrees C;
    /// outside -70..180 no reading), the air humidity (%), the load (% of rated) and the tank vibration speed in the
    /// 1000-2000 Hz and 10-1000 Hz bands (mm/s).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stTdmsParameters
    {
        public const int TransTempCount = 4;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = TransTempCount)]
        public float[] TransTemp;

        public float AirTemp;
        public float AirHum;
        public float LoadPercent;
        public float Vibration_1000_2000;
        public float Vibration_10_1000;
    }
}
