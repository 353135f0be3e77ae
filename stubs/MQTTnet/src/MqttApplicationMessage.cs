// Stands in for MQTTnet 3.x MQTTnet.MqttApplicationMessage: one message as published.
using MQTTnet.Protocol;

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }

        public byte[] Payload { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }
}
