using System.Runtime.InteropServices;

namespace JalvaRel.Data.Standard.IRT
{
    /// <summary>
    /// Warning and alarm temperatures (°C) of the four thermogram zones.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_IRT_TEMPERATURE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] Warning;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] Alarm;
    }
}
