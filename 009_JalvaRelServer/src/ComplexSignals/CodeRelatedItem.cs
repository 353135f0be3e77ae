namespace JalvaRel.Server.ComplexSignals
{
    /// <summary>
    /// Класс зависимостей
    /// </summary>
    public class CodeRelatedItem
    {
        /// <summary>
        /// Внутренний ID зависимости в БД
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Расчитывается ли функция на основе UDP-репрезентанта. В случае, если на его основе, то генерировать логическое сообщение
        /// </summary>
        public bool CreateMessage { get; set; }
        /// <summary>
        /// The code pattern is loaded by this key and only its first pattern is used. Only the
        /// first row of a SignalId group supplies it, so all rows of one derived signal should
        /// carry the same value.
        /// </summary>
        public int IdComplexSignal { get; set; }

        /// <summary>
        /// Локальный ID параметра дочернего устройства (только для UDP-терминалов)
        /// </summary>
        public uint SignalId { get; set; }

        /// <summary>
        /// Локальный адрес параметра дочернего устройства (только для UDP-терминалов)
        /// </summary>
        public int SignalAddress { get; set; }

        /// <summary>
        /// Уникальный ключ устройства, которым является зависимостью (только для UDP-терминалов)
        /// </summary>
        public int RelatedDeviceKey { get; set; }

        /// <summary>
        /// Локальный адрес устройства, которым является зависимостью (только для UDP-терминалов)
        /// </summary>
        public int RelatedItemAddress { get; set; }

        /// <summary>
        /// Т.к. мат.функция действует на все устройство, то именем является имеем комплексного параметра (ранее задаваемое оператором)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Уникальный ключ устройства – устройства, которому принадлежит комплексной параметр (только для UDP-терминалов)
        /// </summary>
        public uint ParentDeviceUniqueKey { get; set; }

        /// <summary>
        /// ИD устройства – устройства, которому принадлежит комплексной параметр (только для UDP-терминалов)
        /// </summary>
        public uint DeviceId { get; set; }
    }
}
