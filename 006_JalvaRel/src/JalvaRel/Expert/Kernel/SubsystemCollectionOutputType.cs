namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    ///  Тип результата выполнения подсистемы
    /// </summary>
    public enum SubsystemCollectionOutputType : byte
    {
        /// <summary>
        /// Обычный
        /// </summary>
        Default,

        /// <summary>
        /// Пользовательская блоитровка ВСЕХ каналов подсистемы
        /// </summary>
        UserLock,

        /// <summary>
        /// Пользовательская разблоитровка ВСЕХ каналов подсистемы
        /// </summary>
        UserUnlock,
        Rule,
        RuleOutput,
    }
}
