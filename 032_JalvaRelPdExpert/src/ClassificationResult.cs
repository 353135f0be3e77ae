using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The class a classifier picked, its score, the scores of all classes, and the pattern figures
    /// the expert adds when it checks its thresholds.
    /// </summary>
    public class ClassificationResult
    {
        public ClassMapping Mapping { get; set; }
        public double Value { get; set; }
        public List<ClassificationResult> AllClasses { get; } = new List<ClassificationResult>();

        public int PulseCount { get; set; }
        public double Duration { get; set; }
        public bool IsHf { get; set; }
        public double Amplitude { get; set; }

        public override string ToString() => $"{Mapping?.Name} ({Value:0.00})";
    }
}
