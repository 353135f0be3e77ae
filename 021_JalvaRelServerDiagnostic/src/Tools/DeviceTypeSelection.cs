using System;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Элемент переключателя конфигурации осмотра.
    /// </summary>
    public class DeviceTypeSelection
    {
        /// <summary>
        /// Тип системы обнаружения.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Имя выбранной конфигурации.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Заголовок элемента.
        /// </summary>
        public string Title
        {
            // Falls back to Type when Name is null or empty. For example, Name "A" with Count 3
            // gives "A (3)"; with no Name, Type "X" gives "X (3)".
            get
            {
                if (!String.IsNullOrEmpty(Name))
                    return String.Format("{0} ({1})", Name, Count);
                return String.Format("{0} ({1})", Type, Count);
            }
        }

        /// <summary>
        /// Количество объектов, которые обслуживает данная конфигурация.
        /// </summary>
        public int Count { get; set; }
    }
}
