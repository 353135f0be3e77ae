using System;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// A VMD-10 measurement as stored (compressed and serialized) with the device measurement: its
    /// header (the measurement parameters) and its results, and for a PD measurement (MType.PD) its PD header.
    /// </summary>
    [Serializable]
    public class ComplexHeader
    {
        public stHeader Header { get; set; }

        public stResultParameters Results { get; set; }

        public stPDHeader Pd { get; set; }
    }
}
