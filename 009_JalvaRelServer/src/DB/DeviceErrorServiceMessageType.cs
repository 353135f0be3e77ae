namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Implicit values: Ok = 0, GotErrors = 1, Disconnected = 2.
    /// </summary>
    public enum DeviceErrorServiceMessageType
    {
        /// <summary>
        /// Ошибки не получены
        /// </summary>
        Ok,
        /// <summary>
        /// Получены ошибки
        /// </summary>
        GotErrors,
        /// <summary>
        /// Нет спвязи с терминалом
        /// </summary>
        Disconnected
    }
}
