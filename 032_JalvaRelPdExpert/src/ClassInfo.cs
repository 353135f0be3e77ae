namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A labelled example for training and testing: its class name and feature vector.
    /// </summary>
    public class ClassInfo
    {
        public string ClassName { get; set; }
        public double[] Features { get; set; }
        public string Source { get; set; }
    }
}
