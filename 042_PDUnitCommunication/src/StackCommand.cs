namespace PDUnit.Communication
{
    /// <summary>
    /// Command byte of a stack frame. One byte on the wire, so new commands take unused codes.
    /// </summary>
    public enum StackCommand : byte
    {
        Start = 0x01,
        Stop = 0x02,
        Query = 0x03,
        Data = 0x04,
        CmdWaveform = 0x05,
        Console = 0x06,
        Flow = 0x10,
        WaveformFlow = 0x11,
        StreamRequest = 0x12,
        Error = 0xEE,
    }
}
