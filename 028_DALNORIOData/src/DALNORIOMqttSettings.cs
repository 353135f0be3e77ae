namespace DALNORIO.Data
{
    /// <summary>
    /// Port defaults to 1883, the standard unencrypted MQTT port. IsEnabled defaults to false, and
    /// Id and Server default to null.
    /// </summary>
    public class DALNORIOMqttSettings
    {
        /// <summary>
        /// Уникальный номер регистратора.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Включена ли передача данных по MQTT.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Сервер MQTT.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Порт сервера MQTT.
        /// </summary>
        public int Port { get; set; } = 1883;
    }
}
