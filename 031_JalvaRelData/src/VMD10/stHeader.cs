using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// Header of a VMD-10 measurement record: the parameters the measurement ran with.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stHeader
    {
        public stMeasParameters Meas;
    }
}
