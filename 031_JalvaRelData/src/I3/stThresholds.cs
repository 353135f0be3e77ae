using System.Runtime.InteropServices;

namespace JalvaRel.Data.I3
{
    /// <summary>
    /// The warning and alarm levels of a 3I setup: 0 none, 1-7 a row of I3Browser.Thresholds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stThresholds
    {
        public byte warning;
        public byte alarm;
    }
}
