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
    }
}
