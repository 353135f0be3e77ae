namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// A point of a PolarChart: the angle in degrees and the value (the distance from the centre).
    /// </summary>
    public class PolarChartPoint
    {
        public double Angle { get; set; }
        public double Value { get; set; }
    }
}
