// Stand-in for the ICP DAS UniDAQ wrapper class UniDAQ (P/Invoke into UniDAQ.dll), called by 009's
// UniDAQPISOP16R16RelayDriver. There is no driver or PCI card here: the cards are kept in memory. Each card has one
// 16-bit DI port and one 16-bit DO port (port 0, as a PISO-P16R16); what a program writes to DO stays there and is
// read back. The number of cards is set by InstallBoards (in-process) or by the environment variable UNIDAQ_BOARDS;
// none means the driver finds no board. Return codes are the stand-in's own (0 = no error).
using System;
using System.Runtime.InteropServices;

public static class UniDAQ
{
    public const ushort Ixud_NoErr = 0;
    public const ushort Ixud_DriverNoOpen = 3;
    public const ushort Ixud_ExceedBoardNumber = 5;
    public const ushort Ixud_InvalidPortNumber = 11;

    private static readonly object Sync = new object();
    private static uint[] _do = Array.Empty<uint>();
    private static uint[] _di = Array.Empty<uint>();
    private static int _boards = ReadBoardsVariable();
    private static bool _open;

    [StructLayout(LayoutKind.Sequential)]
    public struct IXUD_DEVICE_INFO
    {
        public uint dwSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IXUD_CARD_INFO
    {
        public uint dwSize;
        public ushort wDIOPorts;
    }

    private static int ReadBoardsVariable()
    {
        return int.TryParse(Environment.GetEnvironmentVariable("UNIDAQ_BOARDS"), out var boards) && boards > 0 ? boards : 0;
    }

    /// <summary>Stand-in control: puts this many cards in the machine, all outputs and inputs off.</summary>
    public static void InstallBoards(int boards)
    {
        lock (Sync)
        {
            _boards = boards;
            _do = new uint[boards];
            _di = new uint[boards];
        }
    }

    /// <summary>Stand-in control: what the DO port of a card holds now (one bit per relay).</summary>
    public static uint GetOutputs(ushort board)
    {
        lock (Sync)
        {
            return _do[board];
        }
    }

    /// <summary>Stand-in control: sets the DI port of a card, as wired inputs would.</summary>
    public static void SetInputs(ushort board, uint value)
    {
        lock (Sync)
        {
            _di[board] = value & 0xFFFF;
        }
    }

    public static ushort Ixud_DriverInit(ref ushort wTotalBoard)
    {
        lock (Sync)
        {
            if (_do.Length != _boards)
            {
                _do = new uint[_boards];
                _di = new uint[_boards];
            }
            _open = true;
            wTotalBoard = (ushort)_boards;
            return Ixud_NoErr;
        }
    }

    public static ushort Ixud_DriverClose()
    {
        lock (Sync)
        {
            _open = false;
            return Ixud_NoErr;
        }
    }

    public static ushort Ixud_GetCardInfo(ushort wBoardNo, ref IXUD_DEVICE_INFO sDevInfo, ref IXUD_CARD_INFO sCardInfo, byte[] szModelName)
    {
        lock (Sync)
        {
            var code = Check(wBoardNo, 0);
            if (code != Ixud_NoErr)
            {
                return code;
            }
            sDevInfo.dwSize = (uint)Marshal.SizeOf(typeof(IXUD_DEVICE_INFO));
            sCardInfo.dwSize = (uint)Marshal.SizeOf(typeof(IXUD_CARD_INFO));
            sCardInfo.wDIOPorts = 0;
            if (szModelName != null)
            {
                var name = System.Text.Encoding.ASCII.GetBytes("PISO-P16R16");
                Array.Copy(name, szModelName, Math.Min(name.Length, szModelName.Length));
            }
            return Ixud_NoErr;
        }
    }

    /// <summary>The P16R16 has fixed DI and DO ports: the mode is accepted and changes nothing.</summary>
    public static ushort Ixud_SetDIOModes32(ushort wBoardNo, uint dwDioModeMask)
    {
        lock (Sync)
        {
            return Check(wBoardNo, 0);
        }
    }

    public static ushort Ixud_ReadDI(ushort wBoardNo, ushort wPortNo, ref uint dwDIVal)
    {
        lock (Sync)
        {
            var code = Check(wBoardNo, wPortNo);
            if (code == Ixud_NoErr)
            {
                dwDIVal = _di[wBoardNo];
            }
            return code;
        }
    }

    public static ushort Ixud_WriteDO(ushort wBoardNo, ushort wPortNo, uint dwDOVal)
    {
        lock (Sync)
        {
            var code = Check(wBoardNo, wPortNo);
            if (code == Ixud_NoErr)
            {
                _do[wBoardNo] = dwDOVal & 0xFFFF;
            }
            return code;
        }
    }

    public static ushort Ixud_SoftwareReadbackDO(ushort wBoardNo, ushort wPortNo, ref uint dwDOVal)
    {
        lock (Sync)
        {
            var code = Check(wBoardNo, wPortNo);
            if (code == Ixud_NoErr)
            {
                dwDOVal = _do[wBoardNo];
            }
            return code;
        }
    }

    private static ushort Check(ushort board, ushort port)
    {
        if (!_open)
        {
            return Ixud_DriverNoOpen;
        }
        if (board >= _do.Length)
        {
            return Ixud_ExceedBoardNumber;
        }
        return port == 0 ? Ixud_NoErr : Ixud_InvalidPortNumber;
    }
}
