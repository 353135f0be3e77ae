/*
 * Converts between 16-bit register words and wider integers and floats, with a linear scale on the
 * float and 64-bit forms. The "To" methods take words in parameter order, and the "I" variants
 * swap the two words. The "From" methods split a value back into a word array whose order differs
 * from method to method, so each one must be paired with the matching "To" layout.
 */
using System;

namespace JalvaRel.Server
{
	public static class CustomConvert
	{
		public static byte ToUInt8(ushort value)
		{
			return (byte)value;
		}
		public static sbyte ToInt8(ushort value)
		{
			return (sbyte)value;
		}
		/// <summary>
		/// Reinterprets the bits rather than converting the value, so 0xFFFF gives -1 and 0x8000
		/// gives -32768.
		/// </summary>
		public static short ToInt16(ushort value)
		{
			byte[] raw = BitConverter.GetBytes(value);
			return BitConverter.ToInt16(raw, 0);
		}
		public static int ToInt32(ushort Hi, ushort Lo)
		{
			// Hi fills the upper half, so Hi=1, Lo=2 gives 65538, and a Hi of 0x8000 or more gives
			// a negative result.
			return (Hi << 16) | Lo;	
		}
		public static uint ToUInt32(ushort Hi, ushort Lo)
		{
			var a = unchecked((uint)Hi << 16);
			return (a + Lo);	
		}
		public static int ToInt32I(ushort Hi, ushort Lo)
		{
			// The words are swapped relative to ToInt32, so Hi=1, Lo=2 gives 131073.
			return (Lo << 16) | Hi;	
		}
		public static uint ToUInt32I(ushort Hi, ushort Lo)
		{
			var a = unchecked((uint)Lo << 16);
			return (a + Hi);	
		}
		public static float ToFloat32(ushort Hi, ushort Lo, float A, float B)
		{
			var a = unchecked((uint)Hi << 16);
			// The combined bits are read as an IEEE single and then scaled as raw*A+B. FromFloat32
			// undoes this scale with (value-B)/A.
			return (BitConverter.ToSingle(BitConverter.GetBytes(a + Lo),0) * A + B);
		}
		public static long ToInt64(ushort HiHi, ushort HiLo, ushort LoHi, ushort LoLo, float A, float B)
		{
			// On a little-endian host HiHi becomes the lowest word and LoLo the highest, so HiHi=1
			// with the other words zero gives 1 before scaling.
			byte[] a = new byte[8];
			a[0]=(byte)HiHi;
			a[1]=(byte)(HiHi>>8);
			a[2]=(byte)HiLo;
			a[3]=(byte)(HiLo>>8);
			a[4]=(byte)LoHi;
			a[5]=(byte)(LoHi>>8);
			a[6]=(byte)LoLo;
			a[7]=(byte)(LoLo>>8);
			return ((long)(BitConverter.ToInt64(a, 0) * A + B));
		}
		public static ulong ToUInt64(ushort HiHi, ushort HiLo, ushort LoHi, ushort LoLo, float A, float B)
		{
			byte[] a = new byte[8];
			a[0]=(byte)HiHi;
			a[1]=(byte)(HiHi>>8);
			a[2]=(byte)HiLo;
			a[3]=(byte)(HiLo>>8);
			a[4]=(byte)LoHi;
			a[5]=(byte)(LoHi>>8);
			a[6]=(byte)LoLo;
			a[7]=(byte)(LoLo>>8);
			return Convert.ToUInt64((float)BitConverter.ToUInt64(a, 0) * A + B);
		}
		public static ushort FromUInt8(byte value)
		{
			return (ushort)value;
		}
		public static ushort FromInt8(sbyte value)
		{
			return (unchecked((byte)value));
		}
		public static ushort FromInt16(short value)
		{
			byte[] raw = BitConverter.GetBytes(value);
			return BitConverter.ToUInt16(raw, 0);
		}
		public static ushort[] FromInt32(int value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			var internalValue = BitConverter.ToUInt32(bytes, 0);
			var Hi = internalValue >> 16;
			var Lo = (ushort)internalValue;
			return (new ushort[2] { Lo, (ushort)Hi });
		}
		public static ushort[] FromUInt32(uint value)
		{
			var Hi = value >> 16;
			var Lo = (ushort)value;
			return (new ushort[2] { Lo, (ushort)Hi });
		}
		public static ushort[] FromFloat32(float value, float A, float B)
		{
			if (A != 0)	value = (value - B) / A;
			byte[] bytes = BitConverter.GetBytes(value);
			var internalValue = BitConverter.ToUInt32(bytes, 0);
			return (new ushort[2] { (ushort)(internalValue >> 16), (ushort)internalValue });
		}
		public static ushort[] FromFloat64(double value, float A, float B)
		{
			if (A != 0) value = (value - B) / A;
			byte[] a = new byte[8];
			a = BitConverter.GetBytes(value);
			return new ushort[4] { (ushort)((a[1] << 8) + a[0]), (ushort)((a[3] << 8) + a[2]), (ushort)((a[5] << 8) + a[4]), (ushort)((a[7] << 8) + a[6]) };
		}
	} 
}
