/*
 * Holds one timestamped snapshot of device readings, grouped into numbered channels of named,
 * typed parameters, and writes it to or reads it from a flat binary layout produced by
 * BitConverter. That layout is: 8 bytes of UTC ticks, a ushort channel count, then for each
 * channel a ushort index and a ushort parameter count. For each parameter it holds a type byte, a
 * key-length byte, the UTF-8 key, a size field of one or four bytes depending on the type, and the
 * raw data bytes. Save and Parse walk this layout in the same order. ParseCompressed first
 * inflates a deflate stream. Both UpdateDouble and Parse go through GetOrCreate.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RENVITOR.Data.Dataset
{
    public class DeviceData
    {
        /// <summary>
        /// Defaults to the moment the object is constructed; Parse overwrites it with the stored
        /// ticks, marked as UTC.
        /// </summary>
        public DateTime TimeUtc { get; set; } = DateTime.Now.ToUniversalTime();

        public DateTime TimeLocal => TimeUtc.ToLocalTime();

        public Dictionary<ushort, DeviceDataChannel> Channels { get; } = new Dictionary
            <ushort, DeviceDataChannel>();

        /// <summary>
        /// Returns the existing channel for the index, or adds a new one whose Parent is this
        /// object, so repeated indexes share one channel.
        /// </summary>
        public DeviceDataChannel GetOrCreate(ushort channelIndex)
        {
            if (!Channels.TryGetValue(channelIndex, out var data))
            {
                data = new DeviceDataChannel(this);
                Channels.Add(channelIndex, data);
            }

            return data;
        }

        /// <summary>
        /// An existing parameter keeps its type and converts the value into it through SetDouble. A
        /// new key is stored as a four-byte Float, so anything beyond float precision is lost.
        /// </summary>
        public void UpdateDouble(ushort channelIndex, string variable, double value)
        {
            var dataChannel = GetOrCreate(channelIndex);
            if (dataChannel.Parameters.TryGetValue(variable, out var param))
            {
                param.SetDouble(value);
            }
            else
            {
                dataChannel.Parameters.Add(variable, DeviceDataParameter.CreateFloat(dataChannel, (float)value));
            }
        }

        /// <summary>
        /// Goes through the same Save(Stream) that files use, so both produce identical bytes.
        /// </summary>
        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            {
                Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// FileMode.Create replaces the contents of an existing file.
        /// </summary>
        public void Save(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(stream);
            }
        }

        /// <summary>
        /// The channel and parameter counts are cast to ushort, so the layout carries at most 65535
        /// of each.
        /// </summary>
        public void Save(Stream stream)
        {
            //时间戳长度8，用于重构DateTime
            stream.Write(BitConverter.GetBytes(TimeUtc.Ticks), 0, 8);

            //写入通道个数
            stream.Write(BitConverter.GetBytes((ushort) Channels.Count), 0, 2);
            foreach (var chItem in Channels)
            {
                //写入通道Index
                stream.Write(BitConverter.GetBytes(chItem.Key), 0, 2);
                //写入参数个数
                stream.Write(BitConverter.GetBytes((ushort) chItem.Value.Parameters.Count), 0, 2);
                foreach (var pItem in chItem.Value.Parameters)
                {
                    //写入参数类型
                    stream.WriteByte((byte) pItem.Value.Type);

                    // The length written is in UTF-8 bytes, not characters; a key such as "温度"
                    // takes 6 bytes.
                    var variableBin = System.Text.Encoding.UTF8.GetBytes(pItem.Key);
                    //写入KEY长度，最大255
                    stream.WriteByte((byte) variableBin.Length);
                    //写入Key
                    stream.Write(variableBin, 0, Math.Min(variableBin.Length, 255));
                    //写入数据长度
                    if (pItem.Value.IsOneByteDataSize)
                    {
                        // Scalar types store their size in a single byte, for example 4 for a
                        // Float.
                        stream.WriteByte((byte) pItem.Value.Data.Length);
                    }
                    else
                    {
                        // Array types need a four-byte Int32 length; a FloatArray of 100 values
                        // writes 400.
                        stream.Write(BitConverter.GetBytes(pItem.Value.Data.Length), 0, 4);
                    }

                    stream.Write(pItem.Value.Data, 0, pItem.Value.Data.Length);
                }
            }
        }

        public static DeviceData Parse(Stream stream)
        {
            var device = new DeviceData();
            if (stream.Position != 0)
                stream.Position = 0;
            // One 8-byte scratch buffer is reused for the timestamp and for every fixed-size
            // count, index and length field that follows.
            var bytes = new byte[8];
            //读取时间戳
            stream.Read(bytes, 0, 8);
            device.TimeUtc = new DateTime(BitConverter.ToInt64(bytes, 0), DateTimeKind.Utc);
            //读取通道个数
            stream.Read(bytes, 0, 2);
            var channelCount = BitConverter.ToUInt16(bytes, 0);
            for (var i = 0; i < channelCount; i++)
            {
                //读取通道index
                stream.Read(bytes, 0, 2);
                var channelIndex = BitConverter.ToUInt16(bytes, 0);
                // Because of GetOrCreate, a channel index that appears twice in the data merges
                // into one channel.
                var data = device.GetOrCreate(channelIndex);
                //读取参数个数
                stream.Read(bytes, 0, 2);
                var paramCount = BitConverter.ToUInt16(bytes, 0);
                for (var j = 0; j < paramCount; j++)
                {
                    //读取参数类型
                    var paramType = (DeviceDataType)(byte)stream.ReadByte();
                    //读取KEY
                    var keyBin = new byte[(byte)stream.ReadByte()]; //key的长度一个字节，最大为255
                    stream.Read(keyBin, 0, keyBin.Length);
                    var key = System.Text.Encoding.UTF8.GetString(keyBin);
                    var paramSize = 0; //待读取的参数数据
                    // The parameter type alone decides how wide the size field is, matching the
                    // choice Save makes through IsOneByteDataSize.
                    if (DeviceDataParameter.IsOneByteSize(paramType))
                    {
                        paramSize = stream.ReadByte();
                    }
                    else
                    {
                        stream.Read(bytes, 0, 4);
                        paramSize = BitConverter.ToInt32(bytes, 0);
                    }

                    // This check needs a stream that reports Length; a declared size larger than
                    // the remaining bytes stops parsing with InvalidDataException.
                    if (paramSize > stream.Length - stream.Position)
                        throw new InvalidDataException("Parameter data size exceeds the remaining stream length.");

                    // A zero-size parameter is read past but never added to the channel.
                    if (paramSize > 0)
                    {
                        var param = new DeviceDataParameter(data)
                        {
                            Data = new byte[paramSize],
                            Type = paramType
                        };
                        stream.Read(param.Data, 0, param.Data.Length);
                        // For a duplicate key the first parameter is kept, and the later data is
                        // read and then dropped.
                        if (!data.Parameters.ContainsKey(key))
                            data.Parameters.Add(key, param);
                    }
                }
            }

            return device;
        }

        public static DeviceData Parse(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return Parse(stream);
            }
        }

        public static DeviceData Parse(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Parse(stream);
            }
        }

        /// <summary>
        /// Inflates the whole input into a byte array first, then parses that buffer from position
        /// zero.
        /// </summary>
        public static DeviceData ParseCompressed(Stream stream)
        {
            return Parse(DecompressDeflateStream(stream));
        }

        public static DeviceData ParseCompressed(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                return ParseCompressed(stream);
        }

        public static DeviceData ParseCompressed(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return ParseCompressed(stream);
            }
        }

        /// <summary>
        /// Seeks to absolute offset 2 whatever the current position is, so the input must be
        /// seekable and the raw deflate data must start at byte 2.
        /// </summary>
        public static byte[] DecompressDeflateStream(Stream inpustStream)
        {
            using (var outputStream = new MemoryStream())
            {
                //跳过2字节的前缀
                inpustStream.Seek(2, SeekOrigin.Begin);
                // Created without leaveOpen, so disposing the DeflateStream also closes
                // inpustStream.
                using (var gzip =
                    new System.IO.Compression.DeflateStream(inpustStream, System.IO.Compression.CompressionMode.Decompress))
                {
                    gzip.CopyTo(outputStream);
                    return outputStream.ToArray();
                }
            }
        }

        public override string ToString()
        {
            return $"{TimeLocal}: channel count = {Channels.Count}";
        }
    }
}
