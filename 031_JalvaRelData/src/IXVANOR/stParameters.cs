using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// Main header block (type 0) of an IXVANOR-class dataset (GIS-DM, CDR, MDR, PDAnalyzer, PDAnalyzer3, PD61, PD71T,
    /// PD72, TDMM3F): the device id, when the measurement started (StartTime, Unix seconds of the device clock), how it
    /// was started (MeasurementTriggerType) and synchronised (SyncType, at Frequency Hz), the PD parameters of its
    /// channels, and the temperatures (°C + 70) and humidities (%) of its sensors; then a TDMM3F's bushing readings,
    /// the alarms that are on and the kind of file.
    /// Little-endian, packed.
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

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Temperature;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Humidity;

        // The bushing monitoring part (TDMM3F): which transformer sides are monitored (bit n for side n: HV, LV),
        // the sides' readings and the phases' load currents.
        public byte TrSideCount;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public stTrSideParameters[] TrSide;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public stSideToSideData[] SideToSideData;

        // The alarms that are on (the export hands the mask on as it is) and the kind of file (128 for a dataset the
        // application makes from a recording).
        public ushort AlarmEnable;
        public byte FileType;
        public byte Tempfile;
    }
}
