namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    ///  Правило выполнения.
    /// </summary>
    public enum SubsystemExecutionCase : byte
    {
        /// <summary>
        /// Выполнение производится только если все указанные привязки определены и нет сигнала неопределённости.
        /// </summary>
        AllSignalsdefined = 0,

        /// <summary>
        /// Выполнение производится если определена хотя бы одна привязка и нет сигнала неопределённости. 
        /// </summary>
        AnySignalDefined = 1,

        /// <summary>
        /// Выполнение производится если определена хотя бы одна привязка и нет сигнала неопределённости. 
        /// Проверка определения привязки производится на каждый запуск подсистемы
        /// </summary>
        AnySignalDefinedRuntime = 2,
        Skip = 3,
        OnStateChanged = 4,
    }
}
