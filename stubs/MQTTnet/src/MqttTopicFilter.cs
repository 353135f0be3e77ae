// Stands in for MQTTnet 3.x MQTTnet.MqttTopicFilter: one subscription (topic filter with + and # wildcards).
using MQTTnet.Protocol;

namespace MQTTnet
{
    public class MqttTopicFilter
    {
        public string Topic { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }
}
