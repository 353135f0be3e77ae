namespace TR60.Core
{
    /// <summary>
    /// Sensor number n at x, y, z in metres.
    /// </summary>
    public class Sensor
    {
        public int n { get; set; }
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte trans { get; set; }
    }
}
