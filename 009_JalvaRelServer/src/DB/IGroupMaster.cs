using System.Collections.Generic;
using Modbus.Device;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Интерфейс ведущего устройства группы
    /// </summary>
    internal interface IGroupMaster
    {
        /// <summary>
        /// Тип устройства
        /// </summary>
        string DeviceType { get; }

        /// <summary>
        /// Получить состояние ведомых устройств
        /// </summary>
        /// <param name="master">Мастер Modbus</param>
        /// <param name="mainAddress">Адрес ведущего устройства</param>
        /// <returns></returns>
        Dictionary<byte, SlaveInfo> GetStatus(ModbusMaster master, byte mainAddress);
    }
}
