using System.Runtime.InteropServices;

namespace JalvaRel.Data
{
    /// <summary>
    /// Header of a stored PRPD table (the byte image before its Mx × My cells of 32-bit counts): channel, grid size,
    /// amplitude range and units, Q02 amplitude, mains frequency, accumulation time (s) and sensitivity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TablePRPDHeader
    {
        public int Channel;
        public int Mx;
        public int My;
        public float Min;
        public float Max;
        public float AmplitudeQ02;
        public float Frequency;
        public float AccumulatedFor;
        public float Sensitivity;
        public TablePRPDHeaderUnits Units;
    }
}
