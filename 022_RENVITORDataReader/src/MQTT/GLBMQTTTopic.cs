/*
 * Holds the fixed topic strings: device data goes on "/dev/dat" and requests for it on
 * "/dev/dat/req".
 */
namespace RENVITOR.DataReader.MQTT
{

    public class GLBMQTTTopic
    {
        private const string Device = "dev";
        private const string Data = "dat";
        private const string Request = "req";

        /// <summary>
        /// "/dev/dat/
        /// </summary>
        public const string DeviceData = "/dev/dat";
        public const string DeviceDataRequest = "/dev/dat/req";
    }
}
