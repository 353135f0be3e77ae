using System;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// A VMD-10 measurement as stored (compressed and serialized) with the device measurement: its
    /// header (the measurement parameters) and its results.
    /// </summary>
    [Serializable]
    public class ComplexHeader
    {
        public stHeader Header { get; set; }

        public stResultParameters Results { get; set; }
    }
}
