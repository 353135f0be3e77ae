namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Состояние ведомого устройства
    /// </summary>
    internal enum SlaveStatus : byte
    {
        /// <summary>
        /// Byte-backed; Unknown is 255, the largest byte value.
        /// </summary>
        Ready = 0,
        Busy = 1,
        Unknown = 255
    }
}
