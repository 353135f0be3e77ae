/*
 * Stores one value as a type tag plus its raw bytes, encoded by BitConverter in the host byte
 * order. Factory methods build a parameter of each type. SetDouble and GetDouble convert a double
 * to and from the scalar types. IsOneByteSize tells DeviceData whether a serialized size field
 * takes one byte (scalars) or four (ByteArray and FloatArray).
 */
using System;

namespace RENVITOR.Data.Dataset
{
    public class DeviceDataParameter
    {
        public DeviceDataParameter(DeviceDataChannel parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Set only by the constructor; Parse passes the channel that will hold the parameter.
        /// </summary>
        public DeviceDataChannel Parent { get; }

        public DeviceDataType Type { get; set; }

        public byte[] Data { get; set; }

        public bool IsOneByteDataSize => DeviceDataParameter.IsOneByteSize(Type);

        /// <summary>
        /// Any type other than the two array types counts as scalar, including byte values that
        /// Parse casts from the stream.
        /// </summary>
        public static bool IsOneByteSize(DeviceDataType type)
        {
            switch (type)
            {
                case DeviceDataType.ByteArray:
                case DeviceDataType.FloatArray:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Converts the value to the current Type and replaces Data; array types leave Data
        /// unchanged. Casts drop the fraction, so 3.7 stored as Short becomes 3.
        /// </summary>
        public void SetDouble(double value)
        {
            switch (Type)
            {
                case DeviceDataType.Byte:
                    Data = new[] { (byte)value };
                    break;
                case DeviceDataType.SByte:
                    // Goes through sbyte first, so -1.0 is stored as the byte 0xFF and GetDouble
                    // reads it back as -1.
                    Data = new[] { (byte)(sbyte)value };
                    break;
                case DeviceDataType.Short:
                    Data = BitConverter.GetBytes((short)value);
                    break;
                case DeviceDataType.UShort:
                    Data = BitConverter.GetBytes((ushort)value);
                    break;
                case DeviceDataType.Float:
                    Data = BitConverter.GetBytes((float)value);
                    break;
                case DeviceDataType.Int:
                    Data = BitConverter.GetBytes((int)value);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Returns null for array types. For scalars it reads from offset 0, so Data must hold at
        /// least as many bytes as the type needs.
        /// </summary>
        public double? GetDouble()
        {
            switch (Type)
            {
                case DeviceDataType.Byte:
                    return Data[0];
                case DeviceDataType.SByte:
                    // Reinterprets the stored byte as signed, the reverse of the SByte branch in
                    // SetDouble.
                    return (sbyte)Data[0];
                case DeviceDataType.Short:
                    return BitConverter.ToInt16(Data, 0);
                case DeviceDataType.UShort:
                    return BitConverter.ToUInt16(Data, 0);
                case DeviceDataType.Float:
                    return BitConverter.ToSingle(Data, 0);
                case DeviceDataType.Int:
                    return BitConverter.ToInt32(Data, 0);
            }

            return null;
        }

        public static DeviceDataParameter CreateFloat(DeviceDataChannel channel, float value)
        {
            return new DeviceDataParameter(channel)
            {
                Data = BitConverter.GetBytes(value),
                Type = DeviceDataType.Float
            };
        }

        public static DeviceDataParameter CreateInt(DeviceDataChannel channel, int value)
        {
            return new DeviceDataParameter(channel)
            {
                Data = BitConverter.GetBytes(value),
                Type = DeviceDataType.Int
            };
        }

        public static DeviceDataParameter CreateShort(DeviceDataChannel channel, short value)
        {
            return new DeviceDataParameter(channel)
            {
                Data = BitConverter.GetBytes(value),
                Type = DeviceDataType.Short
            };
        }

        public static DeviceDataParameter CreateUShort(DeviceDataChannel channel, ushort value)
        {
            return new DeviceDataParameter(channel)
            {
                Data = BitConverter.GetBytes(value),
                Type = DeviceDataType.UShort
            };
        }

        public static DeviceDataParameter CreateSByte(DeviceDataChannel channel, sbyte value)
        {
            return new DeviceDataParameter(channel)
            {
                Data = new[] { (byte)value },
                Type = DeviceDataType.SByte
            };
        }

        public static DeviceDataParameter CreateByte(DeviceDataChannel channel, byte value)
        {
            return new DeviceDataParameter(channel)
            {
                Data = new[] { value },
                Type = DeviceDataType.Byte
            };
        }

        /// <summary>
        /// Keeps the caller's array instead of copying it, so later changes to that array alter the
        /// parameter.
        /// </summary>
        public static DeviceDataParameter CreateByteArray(DeviceDataChannel channel, byte[] value)
        {
            return new DeviceDataParameter(channel)
            {
                Data = value,
                Type = DeviceDataType.ByteArray
            };
        }

        public static DeviceDataParameter CreateFloatArray(DeviceDataChannel channel, float[] value)
        {
            var param = new DeviceDataParameter(channel)
            {
                Data = new byte[value.Length * 4],
                Type = DeviceDataType.FloatArray
            };
            // BlockCopy copies the floats' in-memory bytes; three floats give a 12-byte Data.
            Buffer.BlockCopy(value, 0, param.Data, 0, param.Data.Length);
            return param;
        }

        public override string ToString()
        {
            if (Data == null)
                return "N/A";
            switch (Type)
            {
                case DeviceDataType.FloatArray:
                    // Dividing by 4 recovers the number of floats from the byte length.
                    return $"{Type}, count = {Data.Length / 4}";
                case DeviceDataType.ByteArray:
                    return $"{Type}, count = {Data.Length}";
                default:
                    // Scalars are shown with four decimals; GetDouble returns null only for array
                    // types, which the cases above already handle.
                    return $"{Type}, value = {GetDouble():0.0000}";
            }
        }
    }
}
