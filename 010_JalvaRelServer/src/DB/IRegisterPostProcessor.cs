namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Обработчик после выполнения процедуры регистрации устройств
    /// </summary>
    public interface IRegisterPostProcessor
    {

        /// <summary>
        /// Выполнение обработки
        /// </summary>
        void Execute(DeviceInfo device, bool canRunAsync);
    }
}
