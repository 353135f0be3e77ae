namespace JalvaRel.Server
{
    /// <summary>
    /// Группа записи журнала сервера
    /// </summary>
    public enum ServerLogGroup
    {
        /// <summary>
        /// Message is 0, the default value.
        /// </summary>
        Message = 0,
        Error = 1
    }
}
