namespace TR60.Core
{
    /// <summary>
    /// Box part (e.g. the core) at x, y, z with sizes lenx, leny, lenz in metres; rho is its material density.
    /// </summary>
    public class Cube
    {
        public int n { get; set; }
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public double lenx { get; set; }
        public double leny { get; set; }
        public double lenz { get; set; }
        public double rho { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte trans { get; set; }
    }
}
