namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A range from Min to Max (phase in degrees, or cell indexes).
    /// </summary>
    public class PdRange
    {
        public PdRange()
        {
        }

        public PdRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }
        public double Max { get; set; }

        public override string ToString() => $"{Min}..{Max}";
    }
}
