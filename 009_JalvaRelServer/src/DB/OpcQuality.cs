namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Качество состояния данных процесса в соответствии с OPC
    /// </summary>
    public enum OpcQuality
    {
        // Верное качественное состояние данных
        Good = 0,

        /// <summary>
        /// Неверное качественное состояние данных
        /// </summary>
        Bad = 1
    }
}
