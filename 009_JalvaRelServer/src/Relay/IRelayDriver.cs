using System;
using System.Collections.Generic;
using System.Collections;

namespace JalvaRel.Server.Relay
{
    /// <summary>
    /// Интерфейс драйвера дискретного выхода
    /// </summary>
    public interface IRelayDriver : IDisposable
    {
        /// <summary>
        /// Инициализация реле
        /// </summary>
        IEnumerable<Relay> InitRelays();

        /// <summary>
        /// Сброс плат соответствующих реле
        /// </summary>
        /// <returns></returns>
        bool Reset();

        /// <summary>
        /// Подключение к ДО
        /// </summary>
        /// <returns>Подключено ли</returns>
        bool Open();

        /// <summary>
        /// Подключен ли драйвера к физическому устройству
        /// </summary>
        bool IsOpened { get; }

        /// <summary>
        /// Прочитать состояние
        /// </summary>
        bool Read(Relay relay);

        /// <summary>
        /// Записать состояние реле
        /// </summary>
        /// <param name="relay">Реле</param>
        /// <param name="state">Состояние, которое необходимо записать</param>
        /// <returns>Было ли записано</returns>
        bool Write(Relay relay, RelayState state);

        /// <summary>
        /// Прочитать по байту дискретные входы
        /// </summary>
        /// <returns></returns>
        BitArray ReadDiByte();
    }
}
