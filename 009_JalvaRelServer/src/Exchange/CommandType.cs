namespace JalvaRel.Server.Exchange
{
    /// <summary>
    /// Тип команды обмена
    /// </summary>
    public enum CommandType : byte
    {
        /// <summary>
        /// Byte-backed, values 0 to 2.
        /// </summary>
        F71 = 0,
        Read = 1,
        ReadWith73 = 2
    }
}
