using System.Runtime.InteropServices;

namespace JalvaRel.Data.Standard.IRT
{
    /// <summary>
    /// Which thermogram zones raise alarms: bit n for zone n.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_IRT_ENABLES
    {
        public byte Flags;

        public bool TZone_Alarm_0() => (Flags & 1) != 0;

        public bool TZone_Alarm_1() => (Flags & 2) != 0;

        public bool TZone_Alarm_2() => (Flags & 4) != 0;

        public bool TZone_Alarm_3() => (Flags & 8) != 0;
    }
}
