namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Состояния телеуправления
    /// </summary>
    public enum AstroDeviceState : ushort
    {
        /// <summary>
        /// В блок телеуправления записано INIT
        /// </summary>
        Init = 0,

        /// <summary>
        /// Устройство готово к выполнению команд
        /// </summary>
        Ready = 1,

        /// <summary>
        /// Устройство находится в аварийном состоянии
        /// </summary>
        Fault = 2
    }
}
