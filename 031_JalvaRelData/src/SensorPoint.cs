namespace JalvaRel.Data
{
    /// <summary>
    /// A point in the location space (a sensor or a located source), metres.
    /// </summary>
    public class SensorPoint
    {
        public SensorPoint()
        {
        }

        public SensorPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
