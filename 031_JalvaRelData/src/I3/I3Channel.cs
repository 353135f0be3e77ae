namespace JalvaRel.Data.I3
{
    /// <summary>
    /// An acoustic or TEV channel of an I3 measurement.
    /// </summary>
    public class I3Channel : AcousticChannel
    {
    }
}
