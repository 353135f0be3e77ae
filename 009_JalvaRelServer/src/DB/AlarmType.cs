namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Тип уставки для различных условий
    /// </summary>
    public enum AlarmType
    {
        /// <summary>
        /// Values start at 1, so 0 matches no type.
        /// </summary>
        WARNING = 1,
        ALARM = 2,
        NonCritical = WARNING,
        Critical = ALARM
    }
}
