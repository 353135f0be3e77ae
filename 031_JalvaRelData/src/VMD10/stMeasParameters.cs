using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// Parameters of a VMD-10 measurement, with the values registered for the object (RegParameters).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stMeasParameters
    {
        public stRegParameters RegParameters;
    }
}
