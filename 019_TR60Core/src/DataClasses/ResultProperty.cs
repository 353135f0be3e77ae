namespace TR60.Core
{
    /// <summary>
    /// Peak range and count of the located results held.
    /// </summary>
    public class ResultProperty
    {
        public double MinPeak { get; set; }
        public double MaxPeak { get; set; }
        public int Count { get; set; }

        public void Reset()
        {
            MinPeak = 0;
            MaxPeak = 0;
            Count = 0;
        }
    }
}
