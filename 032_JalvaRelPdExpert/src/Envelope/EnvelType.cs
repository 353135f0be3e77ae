namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Whether an envelope is a measured signal or a noise reference.
    /// </summary>
    public enum EnvelType
    {
        Signal,
        Noise,
    }
}
