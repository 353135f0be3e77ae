namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Modbus framing a slave device is polled with.
    /// </summary>
    public enum ModbusTypesBdmMainStruct : byte
    {
        Rtu,
        Ascii,
    }
}
