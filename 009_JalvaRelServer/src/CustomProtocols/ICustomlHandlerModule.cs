namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Интерфейс актуального загрузчика для любых типов кастомных обработчиков
    /// </summary>
    public interface ICustomlHandlerModule
    {
        /// <summary>
        /// Device type this module serves.
        /// </summary>
        string DeviceType { get; }      
    }
}
