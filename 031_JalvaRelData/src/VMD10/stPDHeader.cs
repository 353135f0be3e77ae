using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// The PD header of a VMD-10 PD measurement: the PD parameters of its six channels.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDHeader
    {
        public stPDParameters PDParameters;
    }
}
