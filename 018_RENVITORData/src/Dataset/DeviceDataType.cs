/*
 * Tags the type of a stored device value with one byte. The scalar kinds use the low codes, and
 * the two array kinds use 0xFE and 0xFF.
 */
using System;

namespace RENVITOR.Data.Dataset
{
    public enum DeviceDataType : byte
    {
        Float = 0x00,
        Byte = 0x01,
        SByte = 0x02,
        Short = 0x03,
        UShort = 0x04,
        Int = 0x05,
        FloatArray = 0xFE,
        ByteArray = 0xFF
    }
}
