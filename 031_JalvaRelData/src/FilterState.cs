namespace JalvaRel.Data
{
    /// <summary>
<<<<<<< HEAD
    /// Filtering mark of a pulse.
=======
    /// State of a pulse after the pulse filters: valid, selected, or dropped (side lobe or disabled).
>>>>>>> main
    /// </summary>
    public enum FilterState
    {
        IS_VALID,
        Selected,
        Side,
<<<<<<< HEAD
        Disabled
=======
        Disabled,
>>>>>>> main
    }
}
