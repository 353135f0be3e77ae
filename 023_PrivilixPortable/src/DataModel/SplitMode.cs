namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Способ группировки данных.
    /// </summary>
    public enum SplitMode
    {
        /// <summary>
        /// The grouping period used when measurements are split for display.
        /// </summary>
        Day,
        Week,
        Month
    }
}
