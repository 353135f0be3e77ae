namespace TORROZO.Conversion.Zaltadex
{
    /// <summary>
    /// Source of the signal in a pattern's signalSource byte.
    /// </summary>
    public enum PDSource : byte
    {
        InternalPD = 1,
    }
}
