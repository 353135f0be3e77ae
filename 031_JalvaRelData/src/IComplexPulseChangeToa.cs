namespace JalvaRel.Data
{
    /// <summary>
    /// A pulse whose time of arrival can be moved, e.g. to the rising edge of its form.
    /// </summary>
    public interface IComplexPulseChangeToa
    {
        bool IsToaChanged { get; set; }

        /// <summary>
        /// Sets the time of arrival (ms); shift is the fractional sample index it was taken from.
        /// </summary>
        void SetTOA(double toa, float shift);
    }
}
