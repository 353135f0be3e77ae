namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A set of partial discharge pulses (phase, amplitude) forming a PRPD pattern.
    /// </summary>
    public class PDDomain
    {
    }
}
