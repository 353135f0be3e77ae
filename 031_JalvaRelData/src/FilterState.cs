namespace JalvaRel.Data
{
    /// <summary>
    /// State of a pulse after the pulse filters: valid, selected, or dropped (side lobe or disabled).
    /// </summary>
    public enum FilterState
    {
        IS_VALID,
        Selected,
        Side,
        Disabled,
    }
}
