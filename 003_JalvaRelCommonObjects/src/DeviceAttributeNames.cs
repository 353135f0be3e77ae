namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Ids of the device attributes (dat_device_attribute.id_attribute). 2-11 and 19 are the ids the
    /// server reads; no file gives the ids of the online and tunnel attributes, they take 26-30.
    /// </summary>
    public enum DeviceAttributeNames
    {
        IP = 2,
        PORT = 3,
        COMPORT = 5,
        BAUD_RATE = 6,
        DATA_BITS = 7,
        STOP_BITS = 8,
        PARITY = 9,
        USB_ADAPTER = 11,
        MODBUS_PROTOCOL = 19,
        ONLINE_IP = 26,
        SERVER_CONNECTION_ID = 27,
        TUNNEL_COM_PORT_ID = 28,
        SLAVE_ADDRESS = 29,
        CLIENT_VIRTUAL_UNIT_ID = 30,
    }
}
