namespace TR60.Core
{
    /// <summary>
    /// Located discharge: position in metres, the mean delay error of its grid cell and its peak amplitude.
    /// </summary>
    public class ResultEvent
    {
        public double locx { get; set; }
        public double locy { get; set; }
        public double locz { get; set; }
        public double Error { get; set; }
        public double peakA { get; set; }
    }
}
