namespace JalvaRel.Data
{
    public static class ComplexPulseTools
    {
        /// <summary>
        /// A pulse passes the filters when it is valid or selected.
        /// </summary>
        public static bool CanUsePulse(this IComplexPulse pulse)
        {
            return pulse.FilterState == FilterState.IS_VALID || pulse.FilterState == FilterState.Selected;
        }
    }
}
