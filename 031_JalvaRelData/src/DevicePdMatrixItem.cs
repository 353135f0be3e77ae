namespace JalvaRel.Data
{
    /// <summary>
    /// One non-empty cell of a PD matrix: phase column X, amplitude row Y, pulse count.
    /// </summary>
    public class DevicePdMatrixItem
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Count { get; set; }
    }
}
