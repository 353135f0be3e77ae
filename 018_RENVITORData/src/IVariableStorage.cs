/*
 * Defines a per-device key/value store. A whole DeviceData can be loaded or saved by device id, or
 * single values can be set and read by key through typed methods. These cover int, float, short,
 * ushort, sbyte, byte and byte arrays but not float arrays. The scalar getters return nullable
 * values, so an implementation can report a missing key as null. GetByteArray returns an array
 * reference.
 */
using RENVITOR.Data.Dataset;
using System;

namespace RENVITOR.Data
{
    /// <summary>
    /// 变量存储
    /// </summary>
    public interface IVariableStorage
    {
        RENVITOR.Data.Dataset.DeviceData GetVariableStorage(string deviceId);

        void SaveVariableStorage(string deviceId, RENVITOR.Data.Dataset.DeviceData data);

        void SetInt(string deviceId, string key, int value);
        void SetFloat(string deviceId, string key, float value);
        void SetShort(string deviceId, string key, short value);
        void SetUShort(string deviceId, string key, ushort value);
        void SetSByte(string deviceId, string key, sbyte value);
        void SetByte(string deviceId, string key, byte value);        
        void SetByteArray(string deviceId, string key, byte[] value);
        
        int? GetInt(String deviceId, String key);
        float? GetFloat(String deviceId, String key);
        short? GetShort(String deviceId, String key);
        ushort? GetUShort(String deviceId, String key);
        sbyte? GetSByte(String deviceId, String key);
        byte? GetByte(String deviceId, String key);
        byte[] GetByteArray(String deviceId, String key);
    }
}
