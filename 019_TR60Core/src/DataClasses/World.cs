namespace TR60.Core
{
    /// <summary>
    /// Calculation space in metres with its grid step res, the VOP factor vf (light speed over
    /// wave speed, e.g. 1.5 in oil) and the sample rate in MS/s.
    /// </summary>
    public class World
    {
        public double lenx { get; set; }
        public double leny { get; set; }
        public double lenz { get; set; }
        public double res { get; set; }
        public double vf { get; set; }
        public double sampleRate { get; set; }
    }
}
