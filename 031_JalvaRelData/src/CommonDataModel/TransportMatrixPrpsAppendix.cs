namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// The pulse count appendix of a channel's PRPS.
    /// </summary>
    public class TransportMatrixPrpsAppendix
    {
        public TransportMatrixPrpsAppendixHeader Header { get; } = new TransportMatrixPrpsAppendixHeader();
    }
}
