namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Baud rate of a BDMMain RS-485 port.
    /// </summary>
    public enum UsartBaudRateBdmMainStruct : byte
    {
        Speed_9600bps,
        Speed_19200bps,
        Speed_38400bps,
        Speed_57600bps,
        Speed_115200bps,
        Speed_230400bps,
    }
}
