namespace JalvaRel.Data
{
    /// <summary>
<<<<<<< HEAD
    /// One non-empty cell of a PD matrix: phase column X, amplitude row Y, pulse count.
=======
    /// One cell of a PRPD matrix: phase index X, amplitude index Y and the pulse count.
>>>>>>> main
    /// </summary>
    public class DevicePdMatrixItem
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Count { get; set; }
    }
}
