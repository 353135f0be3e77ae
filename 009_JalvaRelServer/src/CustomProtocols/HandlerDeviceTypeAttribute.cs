/*
 * Marks a class with a device type name, a handler kind (Default unless given) and an optional
 * protocol id, all exposed as read-only properties.
 */
namespace JalvaRel.Server.CustomProtocols
{
    public class HandlerDeviceTypeAttribute : System.Attribute
    {
        public HandlerDeviceTypeAttribute(string deviceType, CustomProtocolHandlerType type = CustomProtocolHandlerType.Default, string protocolId = null)
        {
            DeviceType = deviceType;
            ProtocolId = protocolId;
            Type = type;
        }
        public string DeviceType { get; }
        public string ProtocolId { get; }
        public CustomProtocolHandlerType Type { get; } 
    }
}
