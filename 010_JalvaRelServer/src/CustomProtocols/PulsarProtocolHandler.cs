using System;
using JalvaRel.Data;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Handlers state through CanConvertValue and CanLimitValue whether they support value
    /// conversion and limiting. Check these flags before relying on either.
    /// </summary>
    public interface ICustomProtocolHandler
    {
        /// <summary>
        /// Тип обработчика
        /// </summary>
        CustomProtocolHandlerType Type { get; }

        /// <summary>
        /// Идентификатор обрабатываемого протокола (параметр интерфейса)
        /// </summary>
        string ProtocolId { get; }

        /// <summary>
        /// Может ли обработчик конвертировать значения сигналов
        /// </summary>
        bool CanConvertValue { get; }

        /// <summary>
        /// Может ли обработчик ограничить значение сигнала
        /// </summary>
        bool CanLimitValue { get; }

        /// <summary>
        /// Тип прибора, работу которого обрабатывает этот обработчик
        /// </summary>
        string DeviceType { get; }

        /// <summary>
        /// Прочитать данные
        /// </summary>
        AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc);
    }

    /// <summary>
    /// Exposes only DeviceType, for modules that need to name their device type without
    /// implementing a full handler.
    /// </summary>
    public interface ICustomlHandlerModule { string DeviceType { get; } }
}
