namespace PrpsDX
{
    /// <summary>
    /// One PRPD matrix from <see cref="PRPDBufferOnline.Get"/>: MX phase columns by MY amplitude rows spanning Min..Max.
    /// </summary>
    public class PRPDBufferData
    {
        public int MX { get; set; }

        public int MY { get; set; }

        public double Min { get; set; }

        public double Max { get; set; }

        public uint[,] PRPD { get; set; }
    }
}
