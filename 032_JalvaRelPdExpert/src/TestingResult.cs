namespace JalvaRel.PdExpert
{
    /// <summary>
    /// How a trained classifier did on labelled examples. A missed defect is a defect example
    /// classified as the special (no defect) class; a false defect is the reverse.
    /// </summary>
    public class TestingResult
    {
        public int Count { get; set; }
        public int Errors { get; set; }
        public int MissedDefects { get; set; }
        public int FalseDefects { get; set; }

        /// <summary>Errors in percent of the examples.</summary>
        public double Error => Count == 0 ? 0 : 100.0 * Errors / Count;

        public string Description { get; set; }
    }
}
