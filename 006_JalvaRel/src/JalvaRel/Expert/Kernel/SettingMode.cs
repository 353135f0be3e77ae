namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Режим настроек.
    /// </summary>
    public enum SettingMode : byte
    {
        /// <summary>
        /// Не определ800
        /// </summary>
        None = 0,

        /// <summary>
        /// Пороговые значения
        /// </summary>
        Threshold = 1,

        /// <summary>
        /// Присвоения
        /// </summary>
        Binding = 2
    }
}
