namespace TR60.Core
{
    /// <summary>
    /// Tank box from the origin, sizes in metres; R, G, B and trans give its colour and opacity.
    /// </summary>
    public class Tank
    {
        public double lenx { get; set; }
        public double leny { get; set; }
        public double lenz { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte trans { get; set; }
    }
}
