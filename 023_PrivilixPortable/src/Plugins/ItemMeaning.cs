namespace Privilix.Portable.Plugins
{
    /// <summary>
    /// Смысл пункта тренда.
    /// </summary>
    public enum ItemMeaning
    {
        /// <summary>
        /// Ordered from most to least critical; the values are implicit.
        /// </summary>
        CRITICAL,
        CONDCRITICAL,
        NONCRITICAL,
    }
}
