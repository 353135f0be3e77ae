namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A phase window in which a defect's pulses are expected: Id 0 and 2 are the defect zones (ЗД1,
    /// ЗД2), 1 and 3 the zones of a possible defect around them (ЗВД1, ЗВД2); Polarity restricts bipolar
    /// (HF) pulses.
    /// </summary>
    public class PdDefectZone
    {
        public int Id { get; set; }
        public PdRange PhaseRange { get; set; } = new PdRange();
        public Polarity Polarity { get; set; }
    }
}
