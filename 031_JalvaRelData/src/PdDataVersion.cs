namespace JalvaRel.Data
{
    /// <summary>
    /// Which versions of the calculations a device's PD data was made with.
    /// </summary>
    public class PdDataVersion
    {
        public int Q02CalculationVersion { get; set; }
    }
}
