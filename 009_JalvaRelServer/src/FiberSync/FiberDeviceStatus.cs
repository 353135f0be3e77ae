namespace JalvaRel.Server.FiberSync
{
    /// <summary>
    /// Состояние устройства
    /// </summary>
    internal enum FiberDeviceStatus
    {
        /// <summary>
        /// Мастер
        /// </summary>
        Master,

        /// <summary>
        /// Ведомый
        /// </summary>
        Slave,

        /// <summary>
        /// Сбой в работе
        /// </summary>
        Faulted,

        /// <summary>
        /// Не реализовано
        /// </summary>
        NotSupported
    }
}
