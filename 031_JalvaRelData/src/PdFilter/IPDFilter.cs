namespace JalvaRel.Data.PdFilter
{
    /// <summary>
    /// A filter the user can run over the pulses of a device; Relations says for each source channel which other
    /// channels it is checked against.
    /// </summary>
    public interface IPDFilter
    {
        /// <summary>
        /// Name of the filter; the saved settings find their filter by it.
        /// </summary>
        string Title { get; }

        bool IsChecked { get; set; }

        FilterChannelRelationCollection Relations { get; set; }

        /// <summary>
        /// Disables (FilterState.Disabled) the pulses the filter drops; the others keep their state.
        /// </summary>
        void Filter(IPdDevice<IComplexPulse> device);
    }
}
