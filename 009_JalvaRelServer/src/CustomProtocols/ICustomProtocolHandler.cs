using System;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Интерфейс обработчика кастомного протокола коммуникации
    /// </summary>
    public interface ICustomProtocolHandler
    {
        /// <summary>
        /// Тип обработчика
        /// </summary>
        CustomProtocolHandlerType Type { get; }

        /// <summary>
        /// Идентификатор протокола
        /// </summary>
        string ProtocolId { get; }

        /// <summary>
        /// Признак, что обработчик выполняет преобразование значений
        /// </summary>
        bool CanConvertValue { get; }

        /// <summary>
        /// Тип устройства
        /// </summary>
        string DeviceType { get; }

        /// <summary>
        /// Чтение данных с устройства
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="readFrom">Время, начиная с которого читаются данные</param>
        /// <param name="configCrc">Контрольная сумма конфигурации</param>
        /// <returns></returns>
        AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc);
    }
}
