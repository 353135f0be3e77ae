/*
 * Converts between an IEEE single-precision float and two 16-bit Modbus registers, f and s, in
 * four byte orders; each F4 type shares the layout of its plain counterpart. Fwd assembles the
 * bytes and Back splits them in the same way, so Back inverts Fwd for a given type. Any other type
 * gives 0 from Fwd and zero registers from Back.
 */
using System;
using JalvaRel.Data;


namespace JalvaRel.Server
{
	class ModbusFloat
	{
		public static float Fwd(ushort f, ushort s, DataType type)
		{
			byte[] fBytes, sBytes, bytes = new byte[4];
			fBytes = BitConverter.GetBytes(f);
			sBytes = BitConverter.GetBytes(s);
			switch (type) {
				case DataType.FLOAT0123:
				case DataType.F4FLOAT0123:
					bytes[0] = fBytes[1]; bytes[1] = fBytes[0];
					bytes[2] = sBytes[1]; bytes[3] = sBytes[0];
					break;
				case DataType.FLOAT1032:
				case DataType.F4FLOAT1032:
					// On a little-endian host f is the low word in this order, so f=0x0000 and
					// s=0x3F80 give 1.0f.
					bytes[0] = fBytes[0]; bytes[1] = fBytes[1];
					bytes[2] = sBytes[0]; bytes[3] = sBytes[1];
					break;
				case DataType.FLOAT2301:
				case DataType.F4FLOAT2301:
					bytes[0] = sBytes[1]; bytes[1] = sBytes[0];
					bytes[2] = fBytes[1]; bytes[3] = fBytes[0];
					break;
				case DataType.FLOAT3210:
				case DataType.F4FLOAT3210:
					bytes[0] = sBytes[0]; bytes[1] = sBytes[1];
					bytes[2] = fBytes[0]; bytes[3] = fBytes[1];
					break;
			}
			return BitConverter.ToSingle(bytes, 0);
		}
		public static void Back(float v, DataType type, out ushort f, out ushort s)
		{
			byte[] vBytes, fBytes=new byte[2], sBytes=new byte[2];
			vBytes = BitConverter.GetBytes(v);
			switch (type) {
				case DataType.FLOAT0123:
				case DataType.F4FLOAT0123:
					fBytes[1] = vBytes[0]; fBytes[0] = vBytes[1];
					sBytes[1] = vBytes[2]; sBytes[0] = vBytes[3];
					break;
				case DataType.FLOAT1032:
				case DataType.F4FLOAT1032:
					fBytes[0] = vBytes[0]; fBytes[1] = vBytes[1];
					sBytes[0] = vBytes[2]; sBytes[1] = vBytes[3];
					break;
				case DataType.FLOAT2301:
				case DataType.F4FLOAT2301:
					sBytes[1] = vBytes[0]; sBytes[0] = vBytes[1];
					fBytes[1] = vBytes[2]; fBytes[0] = vBytes[3];
					break;
				case DataType.FLOAT3210:
				case DataType.F4FLOAT3210:
					sBytes[0] = vBytes[0]; sBytes[1] = vBytes[1];
					fBytes[0] = vBytes[2]; fBytes[1] = vBytes[3];
					break;
			}
			f = BitConverter.ToUInt16(fBytes, 0);
			s = BitConverter.ToUInt16(sBytes, 0);
		}
	}
}
