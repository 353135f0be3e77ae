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

        // The diagnostic tools' (021) name for a subsystem that affects the equipment state.
        Local = State,
    }
}
