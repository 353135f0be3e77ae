namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Режим сравнения для поиска уставки
    /// </summary>
    public enum AlarmMode
    {
        /// <summary>
        /// Values start at 1, so 0 matches no mode.
        /// </summary>
        MORE = 1,
        LESS = 2,
        Minimum = LESS
    }
}
