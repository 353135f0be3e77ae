using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The PD matrices of a device dataset.
    /// </summary>
    public class MatrixCollection : List<IPdMatrix>
    {
        public MatrixCollection(IPdDevice owner)
        {
            Owner = owner;
        }

        public IPdDevice Owner { get; }
    }
}
