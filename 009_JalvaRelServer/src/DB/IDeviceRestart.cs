using Modbus.Device;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Интерфейс перезапуска устройства
    /// </summary>
    internal interface IDeviceRestart
    {
        /// <summary>
        /// Тип устройства
        /// </summary>
        string DeviceType { get; }

        /// <summary>
        /// Задержка
        /// </summary>
        int Delay { get; }

        /// <summary>
        /// Перезапустить устройство
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="master">Мастер Modbus</param>
        void Restart(DeviceInfo device, ModbusMaster master);
    }
}
