using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
<<<<<<< HEAD
    /// The PD matrices of a device dataset.
    /// </summary>
    public class MatrixCollection : List<IPdMatrix>
    {
        public MatrixCollection(IPdDevice owner)
=======
    /// The PRPD matrices of a device.
    /// </summary>
    public class MatrixCollection : List<IPdMatrix>
    {
        public MatrixCollection(object owner)
>>>>>>> main
        {
            Owner = owner;
        }

<<<<<<< HEAD
        public IPdDevice Owner { get; }
=======
        public object Owner { get; }
>>>>>>> main
    }
}
