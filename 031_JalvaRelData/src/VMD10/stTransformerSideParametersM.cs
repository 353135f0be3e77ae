using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// Measured values of one transformer side: the loss tangent, the angle of the loss current (degrees) and the
    /// current amplitude (mA) per phase (A, B, C). The capacitance
    /// unit labels (C_mkF, C_nF, C_pF) are set by the host in its language.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stTransformerSideParametersM
    {
        public static string C_mkF;
        public static string C_nF;
        public static string C_pF;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] Tg;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] AngleMinus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] CurrentAmplitudemA;
    }
}
