// Stands in for MQTTnet 3.x MQTTnet.Protocol.MqttQualityOfServiceLevel (MQTT 3.1.1 QoS values).
namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}
