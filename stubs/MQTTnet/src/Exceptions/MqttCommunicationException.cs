// Stands in for MQTTnet 3.x MQTTnet.Exceptions.MqttCommunicationException: a lost, refused or timed-out connection.
using System;

namespace MQTTnet.Exceptions
{
    public class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
