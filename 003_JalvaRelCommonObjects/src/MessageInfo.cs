using System;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Информационные данные для указанного канала,
    /// использовать при конструировании информационных сообщений
    /// </summary>
    public sealed class MessageInfo
    {
        /// <summary>
        /// Канал
        /// </summary>
        public int Channel { get; set; }
        /// <summary>
        /// Ключ устройства
        /// </summary>
        public long DeviceKey { get; set; }
        /// <summary>
        /// Эксплуатационное сообщение
        /// </summary>
        public string Info { get; set; }
        /// <summary>
        /// Время сообщения
        /// </summary>
        public DateTime Time { get; set; }
        /// <summary>
        /// Состояние сообщения
        /// </summary>
        public int State { get; set; }
    }
}
