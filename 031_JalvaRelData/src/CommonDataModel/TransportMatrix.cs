namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Multichannel PD dataset as a dataset server sends it.
    /// </summary>
    public class TransportMatrix
    {
    }
}
