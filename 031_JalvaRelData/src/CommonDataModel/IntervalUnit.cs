namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Time unit of a flight-time axis, as its code in data files.
    /// </summary>
    public enum IntervalUnit : byte
    {
        Ns = 3
    }
}
