namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A phase window in which a defect's pulses are expected.
    /// </summary>
    public class PdDefectZone
    {
        public PdRange PhaseRange { get; set; }
    }
}
