namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Settings of the partial discharge expert.
    /// </summary>
    public class PdExpertSettings
    {
    }
}
