namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Where the recent TDR traces differ from the long-term ones (samples RangeFrom..RangeTo) and how the difference
    /// energy there splits into rise and drop (%).
    /// </summary>
    public class MoistScannerResult
    {
        public bool IsDifferent { get; set; }

        public int RangeFrom { get; set; }

        public int RangeTo { get; set; }

        public double PositiveEnergy { get; set; }

        public double NegativeEnergy { get; set; }
    }
}
