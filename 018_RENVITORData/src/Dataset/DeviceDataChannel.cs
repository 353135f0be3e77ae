/*
 * Keeps one channel's parameters under string keys. Its typed Add methods each build a
 * DeviceDataParameter that points back at this channel, and insert it only when the key is new.
 * Parent links back to the owning DeviceData, which creates channels through GetOrCreate.
 */
using System.Collections.Generic;

namespace RENVITOR.Data.Dataset
{
    /// <summary>
    /// 表示一个设备状态子通道
    /// </summary>
    public class DeviceDataChannel
    {
        public DeviceDataChannel(DeviceData parent)
        {
            Parent = parent;
        }

        public DeviceData Parent { get; set; }

        public Dictionary<string, DeviceDataParameter> Parameters { get; } = new
            Dictionary<string, DeviceDataParameter>();

        /// <summary>
        /// 如果不存在则添加
        /// </summary>
        /// <param name="key"></param>
        /// <param name="param"></param>
        public void TryAdd(string key, DeviceDataParameter param)
        {
            // Null or empty keys and keys already present are ignored silently, so a second AddInt
            // with the same key leaves the first value in place.
            if (!string.IsNullOrEmpty(key) && !Parameters.ContainsKey(key))
            {
                Parameters.Add(key, param);
            }
        }

        public void Remove(string key)
        {
            // Null or empty keys are ignored, and removing a key that is absent does nothing.
            if (!string.IsNullOrEmpty(key) && Parameters.ContainsKey(key))
            {
                Parameters.Remove(key);
            }
        }

        public void AddInt(string key, int value)
        {
            TryAdd(key, DeviceDataParameter.CreateInt(this, value));
        }

        public void AddFloat(string key, float value)
        {
            TryAdd(key, DeviceDataParameter.CreateFloat(this, value));
        }

        public void AddShort(string key, short value)
        {
            TryAdd(key, DeviceDataParameter.CreateShort(this, value));
        }

        public void AddUShort(string key, ushort value)
        {
            TryAdd(key, DeviceDataParameter.CreateUShort(this, value));
        }

        public void AddSByte(string key, sbyte value)
        {
            TryAdd(key, DeviceDataParameter.CreateSByte(this, value));
        }

        public void AddByte(string key, byte value)
        {
            TryAdd(key, DeviceDataParameter.CreateByte(this, value));
        }

        /// <summary>
        /// The caller's array becomes the parameter's Data directly, with no copy.
        /// </summary>
        public void AddByteArray(string key, byte[] value)
        {
            TryAdd(key, DeviceDataParameter.CreateByteArray(this, value));
        }

        /// <summary>
        /// The floats are copied into a new byte array of four bytes per value.
        /// </summary>
        public void AddFloatArray(string key, float[] value)
        {
            TryAdd(key, DeviceDataParameter.CreateFloatArray(this, value));
        }

        public override string ToString()
        {
            return $"Parameter count = {Parameters.Count}";
        }
    }
}
