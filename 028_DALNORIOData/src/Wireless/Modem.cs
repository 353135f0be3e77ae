namespace DALNORIO.Data.Wireless
{
    /// <summary>
    /// Модем мобильной связи - индикатор 
    /// </summary>
    public interface IDalnorioWirelessIndicator
    {
        /// <summary>
        /// Старт прослушки
        /// </summary>
        void Start();

        /// <summary>
        /// Стоп прослушки
        /// </summary>
        void Stop();

        /// <summary>
        /// Рестарт
        /// </summary>
        void Restart();

        /// <summary>
        /// Новые данные с датчика
        /// </summary> 
        event SensorInfoEventHandler NewData; 
    }

    /// <summary>
    /// Handlers receive the indicator as the sender, and the new sensor data arrives in the event
    /// arguments.
    /// </summary>
    public delegate void SensorInfoEventHandler(object sender,SensorInfoEventArgs e);
}
