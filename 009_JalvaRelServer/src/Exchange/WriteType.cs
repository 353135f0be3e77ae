namespace JalvaRel.Server.Exchange
{
    /// <summary>
    /// Тип записи
    /// </summary>
    public enum WriteType
    {
        /// <summary>
        /// Only member, equal to 0, the default value.
        /// </summary>
        FromOtherDevice = 0
    }
}
