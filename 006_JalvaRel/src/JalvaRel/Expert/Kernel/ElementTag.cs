namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Предопределённые контекстные теги для элемнетов отчёта.
    /// </summary>
    public enum ElementTag : byte
    {
        /// <summary>
        /// Прозрачный для настроек, используется для игнорирования контекста
        /// </summary>
        Trensparent = 0,
        /// <summary>
        /// Отсутствующий тег
        /// </summary>
        NULL = byte.MaxValue,
    }
}
