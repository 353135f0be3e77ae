namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// How a 3-D location result is drawn: every located point counted alike (Simple) or weighted by density.
    /// </summary>
    public enum MotorLocationResultType
    {
        Simple,
        Density
    }
}
