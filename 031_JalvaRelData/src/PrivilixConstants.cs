namespace JalvaRel.Data
{
    public static class PrivilixConstants
    {
        public static class Display
        {
            /// <summary>
            /// Show and export acoustic levels in mV instead of dBuV.
            /// </summary>
            public static bool LinearScaleForAcoustic { get; set; }
        }

        /// <summary>
        /// Kind of sensor on a device channel, as kept in dat_device_sensor.sensor_type.
        /// </summary>
        public enum StatSensorType
        {
            Unknown = 0,
            Antenna = 1,
            SensorUhv = 2,
            Uhf = 3,
            Humidity = 4,
            Taco = 5
        }

        /// <summary>
        /// Keys of the rows in the data_store table.
        /// </summary>
        public static class DataStore
        {
            /// <summary>
            /// The reference waveforms a RENVITOR MQTT device sent, one row per device key.
            /// </summary>
            public static string RenvitorMqttReferenceFile(long deviceKey)
            {
                return "RENVITOR_MQTT_REFERENCE_" + deviceKey;
            }
        }
    }
}
