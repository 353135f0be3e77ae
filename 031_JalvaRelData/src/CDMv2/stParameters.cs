using System.Linq;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// Main header block (type 0) of a CDM-family dataset (CDM-6/15/30/45, FILTERPD, TDMM4PD, TDMM4PDv2, TDMM4PDv3,
    /// TDMM8OVM, TIM3, CT-Relay): the device id, when the measurement started (StartTime, Unix seconds of the device
    /// clock), how it was started (MeasurementTriggerType) and synchronised (SyncType, at Frequency Hz), and the PD
    /// parameters that describe its channels and PRPD tables. Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public uint DeviceID;
        public uint StartTime;
        public byte MeasurementTriggerType;
        public byte SyncType;
        public float Frequency;
        public stPDParameters PDParameters;

        // The sensors' temperatures (°C + 70) and humidities (%), and the alarms that are on (bit 10 Q02 level,
        // 11 PDI level, 14 Q02 jump, 15 PDI jump).
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Temperature;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Humidity;

        public ushort AlarmEnable;

        /// <summary>
        /// Whether an enabled channel saved reflectogram (TDR) blocks.
        /// </summary>
        public bool HasRfm()
        {
            return PDParameters.PDTableParam != null && PDParameters.PDTableParam.Any(p => p.On == 1 && p.TDRBlocks > 0);
        }
    }
}
