/*
 * Describes a 36-byte trailer made of 32 reserved bytes followed by a four-byte CRC, laid out with
 * no padding.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Obsolete]
    public struct DatFileEnd {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] reserved;
        public Int32 CRC;       // 低位到高位
    }
}
