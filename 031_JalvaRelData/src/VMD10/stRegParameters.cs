using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// Values registered for the object before the measurement: the loss tangent per phase (A, B, C); and the kind of
    /// measurement (MType).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stRegParameters
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] Tg;

        public byte MeasurementType;
    }
}
