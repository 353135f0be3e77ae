namespace JalvaRel.IO
{
    /// <summary>
    /// The Modbus framing spoken over a network connection: Modbus TCP, or RTU frames carried over TCP.
    /// </summary>
    public enum Protocol
    {
        ModbusTcp,
        ModbusRtu
    }
}
