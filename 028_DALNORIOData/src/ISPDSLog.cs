namespace DALNORIO.Data
{
    /// <summary>
    /// Server log handed to dataset processors.
    /// </summary>
    public interface ISPDSLog
    {
    }
}
