namespace JalvaRel.Data
{
    /// <summary>
    /// One cell of a PRPD matrix: phase index X, amplitude index Y and the pulse count.
    /// </summary>
    public class DevicePdMatrixItem
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Count { get; set; }
    }
}
