namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// A voltage step of a test template, kV: from Min (included) to Max (not included).
    /// </summary>
    public class OnlineTestRange
    {
        public OnlineTestRange()
        {
        }

        public OnlineTestRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }

        public double Max { get; set; }

        public bool IsIn(double value)
        {
            return value >= Min && value < Max;
        }
    }
}
