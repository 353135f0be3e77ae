namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Which pulses of bipolar (HF) data a zone takes.
    /// </summary>
    public enum Polarity
    {
        Any,
        Positive,
        Negative,
    }
}
