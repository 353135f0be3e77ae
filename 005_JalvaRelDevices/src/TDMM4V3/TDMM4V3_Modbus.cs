/*
 * Parity, stop-bit and Modbus framing options as enums, with parity and stop bits carrying fixed
 * explicit numeric values.
 */
using System.Windows;
using JalvaRel.Data;

namespace JalvaRel.Devices.TDMM4V3
{
    enum Parity : uint
    {
        Even = 0,
        Odd = 512,
        Space = 1024,
        Mark = 1536,
        None = 2048
    }

    enum StopBit : uint
    {
        One = 0,
        OneAndHalf = 4096,
        Two = 8192
    }
    enum ModbusPTR : byte
    {
        RTU,
        TCP
    }
}
