namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The defect as calculated and the defect whose description is shown.
    /// </summary>
    public class PdDefectPair
    {
        public PdDefect Calculation { get; set; }
        public PdDefect Description { get; set; }
    }
}
