namespace DALNORIO.Data
{
    /// <summary>
    /// PD expert of the server handed to dataset processors.
    /// </summary>
    public interface ISPDSPdExpert
    {
    }
}
