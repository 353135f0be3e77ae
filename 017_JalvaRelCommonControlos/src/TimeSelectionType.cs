namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// The range a TimeRangeSelector holds: one of the ranges that end now, or the days picked by hand.
    /// </summary>
    public enum TimeSelectionType
    {
        LastDay,
        LastWeek,
        LastMonth,
        LastYear,
        Custom
    }
}
