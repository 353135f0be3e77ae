/*
 * Static helpers that turn raw 16-bit Modbus register words into 8-, 16-, 32- and 64-bit integers
 * and floats, some scaled as raw*A+B, and turn numbers back into words for writing. The readers
 * join words either by shifting or by reinterpreting bytes through BitConverter, so the word order
 * each one expects is fixed by its code. The writers do not share one word order either; FromInt32
 * and FromFloat32 put the high word in different places.
 */
using System;
using JalvaRel.Data;

namespace JalvaRel.Server.DB
{
    public static class CustomConvert
    {
        public static byte ToUInt8(ushort value)
        {
            return (byte) value;
        }
        
        /// <summary>
        /// Keeps only the low byte and reads it as signed, so 0x00FF gives -1.
        /// </summary>
        public static sbyte ToInt8(ushort value)
        {
            return (sbyte) value;
        }

        /// <summary>
        /// Reinterprets the 16 bits as two's complement, so 0xFFFE gives -2.
        /// </summary>
        public static short ToInt16(ushort value)
        {
            return BitConverter.ToInt16(BitConverter.GetBytes(value), 0);
        }

        /// <summary>
        /// Hi is the upper word: Hi=1, Lo=2 gives 65538, and a Hi of 0xFFFF gives a negative
        /// result.
        /// </summary>
        public static int ToInt32(ushort Hi, ushort Lo)
        {
            return (Hi << 16) | Lo;
        }

        public static uint ToUInt32(ushort Hi, ushort Lo)
        {
            return ((uint)(Hi << 16) + Lo);
        }

        /// <summary>
        /// Same as ToInt32 with the words swapped, so Lo becomes the upper half.
        /// </summary>
        public static int ToInt32I(ushort Hi, ushort Lo)
        {
            return (Lo << 16) | Hi;
        }

        public static uint ToUInt32I(ushort Hi, ushort Lo)
        {
            return ((uint)(Lo << 16) + Hi);
        }

        /// <summary>
        /// The joined 32 bits are read as an IEEE float bit pattern, not converted numerically, and
        /// then scaled as value*A+B.
        /// </summary>
        public static float ToFloat32(ushort Hi, ushort Lo, float A, float B)
        {
            return (BitConverter.ToSingle(BitConverter.GetBytes(((uint)Hi << 16) + Lo), 0) * A + B);
        }

        /// <summary>
        /// The first argument's low byte goes first in the array, so on a little-endian host HiHi
        /// forms the lowest 16 bits and LoLo the highest. The product with the float A is computed
        /// in single precision.
        /// </summary>
        public static long ToInt64(ushort HiHi, ushort HiLo, ushort LoHi, ushort LoLo, float A, float B)
        {
            return (long)(BitConverter.ToInt64(new byte[8] { (byte)(HiHi), (byte)(HiHi >> 8), (byte)(HiLo), (byte)(HiLo >> 8), (byte)(LoHi), (byte)(LoHi >> 8), (byte)(LoLo), (byte)(LoLo >> 8) }, 0) * A + B);
        }

        /// <summary>
        /// Convert.ToUInt64 rounds the float result and throws OverflowException when it is
        /// negative or too large.
        /// </summary>
        public static ulong ToUInt64(ushort HiHi, ushort HiLo, ushort LoHi, ushort LoLo, float A, float B)
        {
            return Convert.ToUInt64(BitConverter.ToUInt64(new byte[8] { (byte)(HiHi), (byte)(HiHi >> 8), (byte)(HiLo), (byte)(HiLo >> 8), (byte)(LoHi), (byte)(LoHi >> 8), (byte)(LoLo), (byte)(LoLo >> 8) }, 0) * A + B);
        }

        #region Modbus Writters

        public static ushort FromUInt8(byte value)
        {
            return value;
        }

        public static ushort FromInt8(sbyte value)
        {
            return (byte)value;
        }

        public static ushort FromInt16(short value)
        {
            return BitConverter.ToUInt16(BitConverter.GetBytes(value), 0);
        }

        /// <summary>
        /// Returns the low word at index 0 and the high word at index 1.
        /// </summary>
        public static ushort[] FromInt32(int value)
        {
            uint temp = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            ushort[] Result = new ushort[2] { 0, (ushort)(temp >> 16) };
            Result[0] = (ushort)temp;
            return Result;
        }

        public static ushort[] FromUInt32(uint value)
        {
            ushort[] Result = new ushort[2] { 0, (ushort)(value >> 16) };
            Result[0] = (ushort)value;
            return Result;
        }

        /// <summary>
        /// Undoes ToFloat32's scaling, which is skipped when A is 0, and returns the high word
        /// first, unlike FromInt32.
        /// </summary>
        public static ushort[] FromFloat32(float value, float A, float B)
        {
            if (A != 0)
                value = (value - B) / A;
            uint temp = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            return new ushort[2] { (ushort)(temp >> 16), (ushort)temp };
        }

        /// <summary>
        /// Words are built from byte pairs in BitConverter order, so on a little-endian host the
        /// lowest 16 bits come first.
        /// </summary>
        public static ushort[] FromFloat64(double value, float A, float B)
        {
            if (A != 0)
                value = (value - B) / A;
            byte[] temp = BitConverter.GetBytes(value);
            return new ushort[4] { (ushort)((temp[1] << 8) + temp[0]), (ushort)((temp[3] << 8) + temp[2]), (ushort)((temp[5] << 8) + temp[4]), (ushort)((temp[7] << 8) + temp[6]) };
        }

        #endregion
    }
}
