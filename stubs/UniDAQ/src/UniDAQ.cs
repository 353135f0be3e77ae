// Stand-in for the ICP DAS UniDAQ SDK wrapper class UniDAQ (P/Invoke into UniDAQ.dll; Windows PCI driver). This
// machine has no PCI I/O board: the driver initialises and finds none, and a call on a board answers "no board".
using System.Runtime.InteropServices;

public static class UniDAQ
{
    public const ushort Ixud_NoErr = 0;
    public const ushort Ixud_BoardNumErr = 4;

    [StructLayout(LayoutKind.Sequential)]
    public struct IXUD_CARD_INFO
    {
        public uint dwSize;
        public ushort wAIChannels;
        public ushort wAOChannels;
        public ushort wDIPorts;
        public ushort wDOPorts;
        public ushort wDIOPorts;
        public ushort wDIOPortWidth;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IXUD_DEVICE_INFO
    {
        public uint dwSize;
        public ushort wVendorID;
        public ushort wDeviceID;
        public ushort wSubVendorID;
        public ushort wSubDeviceID;
    }

    public static ushort Ixud_DriverInit(ref ushort wTotalBoard)
    {
        wTotalBoard = 0;
        return Ixud_NoErr;
    }

    public static ushort Ixud_DriverClose()
    {
        return Ixud_NoErr;
    }

    public static ushort Ixud_GetCardInfo(ushort wBoardNo, ref IXUD_DEVICE_INFO sDevInfo, ref IXUD_CARD_INFO sCardInfo, byte[] szModelName)
    {
        return Ixud_BoardNumErr;
    }

    public static ushort Ixud_SetDIOModes32(ushort wBoardNo, uint dwDioModeMask)
    {
        return Ixud_BoardNumErr;
    }

    public static ushort Ixud_ReadDI(ushort wBoardNo, ushort wPortNo, ref uint dwDIVal)
    {
        return Ixud_BoardNumErr;
    }

    public static ushort Ixud_WriteDO(ushort wBoardNo, ushort wPortNo, uint dwDOVal)
    {
        return Ixud_BoardNumErr;
    }

    public static ushort Ixud_SoftwareReadbackDO(ushort wBoardNo, ushort wPortNo, ref uint dwDOVal)
    {
        return Ixud_BoardNumErr;
    }
}
