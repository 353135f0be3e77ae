using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// Results of a VMD-10 measurement: the values measured on the transformer side.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stResultParameters
    {
        public stTransformerSideParametersM TrSide;
    }
}
