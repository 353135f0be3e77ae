namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Интерфейс постобработки регистров
    /// </summary>
    public interface IRegisterPostProcessor
    {
        /// <summary>
        /// canRunAsync tells the implementation whether it may run asynchronously.
        /// </summary>
        void Execute(DeviceInfo device, bool canRunAsync);
    }
}
