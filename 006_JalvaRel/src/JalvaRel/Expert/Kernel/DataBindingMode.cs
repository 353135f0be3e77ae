namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Тип получения данных по привязке
    /// </summary>
    public enum DataBindingMode : byte
    {
        /// <summary>
        /// Получается тальк значение
        /// </summary>
        Value = 0,

        /// <summary>
        /// Получается бит из ushort значения
        /// </summary>
        UshortValueBit = 1,

        /// <summary>
        /// Привязка является определителем виртуального канала
        /// </summary>
        VirtualChanneldefiner = 2
    }
}
