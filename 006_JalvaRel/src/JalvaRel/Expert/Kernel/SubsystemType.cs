namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Представляет тип подсистемы.
    /// Линейный вывод в качестве значения.
    /// </summary>
    public enum SubsystemType
    {
        /// <summary>
        /// Состояния
        /// </summary>
        State,

        /// <summary>
        /// Обычная
        /// </summary>
        Common,
        Rule,
    }
}
