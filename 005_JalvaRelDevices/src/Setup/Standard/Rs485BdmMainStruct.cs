using System.Runtime.InteropServices;

namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Settings of the RS-485 port the slave devices are polled on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rs485BdmMainStruct
    {
        public UsartBaudRateBdmMainStruct BaudRate;
        public UsartParityBdmMainStruct Parity;
        public UsartDataBitsBdmMainStruct DataBits;
        public UsartStopBitsBdmMainStruct StopBits;
    }
}
