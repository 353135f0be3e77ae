using System.Collections.Generic;
using System.Xml.Serialization;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Коллекция связанных сигналов
    /// </summary>
    public class ConnectedSignalCollection
    {
        /// <summary>
        /// Группы сигналов
        /// </summary>
        public List<ConnectedSignalGroup> Groups { get; set; } = new List<ConnectedSignalGroup>();
    }
    /// <summary>
    /// Описывает группу связанных сигналов
    /// </summary>
    public class ConnectedSignalGroup
    {
        /// <summary>
        /// Тип устройства источника
        /// </summary>
        public string DeviceType { get; set; }
        /// <summary>
        /// Источник сигнала
        /// </summary>
        public ConnectedSignal Source { get; set; }
        /// <summary>
        /// Зависимые сигналы
        /// </summary>
        public List<ConnectedSignal> Self { get; set; } = new List<ConnectedSignal>();
    }
    /// <summary>
    /// Описывает связанный сигнал и его параметры
    /// </summary>
    public class ConnectedSignal
    {
        /// <summary>
        /// Порядковый номер связанного сигнала
        /// </summary>
        [XmlIgnore]
        public int Index { get; set; }
        /// <summary>
        /// Адрес ведомого сигнала
        /// </summary>
        public int Address { get; set; }
    }
}
