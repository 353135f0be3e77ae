namespace JalvaRel.Data
{
    /// <summary>
    /// Filtering mark of a pulse.
    /// </summary>
    public enum FilterState
    {
        IS_VALID,
        Selected,
        Side,
        Disabled
    }
}
