namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Partial discharge data of a device over a time span, as a data adapter hands it to the expert kernel.
    /// </summary>
    public class FullPdInfo
    {
    }
}
