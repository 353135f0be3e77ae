/*
 * Gives a device's processing code one place to reach its log, its per-device variable storage and
 * its configuration strings. Log and storage calls do nothing, and getters return null, when Log
 * or VariableStorage is unset. Every stored value is keyed by DeviceInfo.Id, so DeviceInfo must be
 * set whenever VariableStorage is. Configuration properties re-read Settings on each access,
 * turning a missing or empty entry into null or 0.
 */
using System;
using System.Collections.Generic;

namespace RENVITOR.Data
{
    public class ProviderContext
    {
        public IDeviceInfo DeviceInfo { get; set; }

        public RENVITORLog Log { get; set; }

        public void ErrorToLog(Exception exception, RENVITORLogCategory category, string message = null)
            => Log?.Append(message, exception, category, RENVITORLogType.Error);

        public void WarningToLog(Exception exception, RENVITORLogCategory category, string message = null)
            => Log?.Append(message, exception, category, RENVITORLogType.Warning);

        /// <summary>
        /// Appends with type Warning, the same type WarningToLog uses, and passes no exception.
        /// </summary>
        public void InfoToLog(string message, RENVITORLogCategory category)
           => Log?.Append(message, null, category, RENVITORLogType.Warning);
        #region Varibale storage

        public IVariableStorage VariableStorage { get; set; }

        /// <summary>
        /// The null-conditional also skips argument evaluation, so DeviceInfo.Id is read only when
        /// VariableStorage is set.
        /// </summary>
        public void SetIntVariable(string key, int value) => VariableStorage?.SetInt(DeviceInfo.Id, key, value);

        public void SetFloatVariable(string key, float value) => VariableStorage?.SetFloat(DeviceInfo.Id, key, value);

        public void SetShortVariable(string key, short value) => VariableStorage?.SetShort(DeviceInfo.Id, key, value);


        public void SetUShortVariable(string key, ushort value) => VariableStorage?.SetUShort(DeviceInfo.Id, key, value);


        public void SetSByteVariable(string key, sbyte value) => VariableStorage?.SetSByte(DeviceInfo.Id, key, value);


        public void SetByteVariable(string key, byte value) => VariableStorage?.SetByte(DeviceInfo.Id, key, value);


        public void SetByteArrayVariable(string key, byte[] value) => VariableStorage?.SetByteArray(DeviceInfo.Id, key, value);

        /// <summary>
        /// Returns null when VariableStorage is unset, otherwise whatever the storage returns for
        /// this device and key.
        /// </summary>
        public int? GetIntVariable(string key) => VariableStorage?.GetInt(DeviceInfo.Id, key);

        public float? GetFloatVariable(string key) => VariableStorage?.GetFloat(DeviceInfo.Id, key);

        public short? GetShortVariable(string key) => VariableStorage?.GetShort(DeviceInfo.Id, key);

        public ushort? GetUShortVariable(string key) => VariableStorage?.GetUShort(DeviceInfo.Id, key);

        public sbyte? GetSByteVariable(string key) => VariableStorage?.GetSByte(DeviceInfo.Id, key);

        public byte? GetByteVariable(string key) => VariableStorage?.GetByte(DeviceInfo.Id, key);

        public byte[] GetByteArrayVariable(string key) => VariableStorage?.GetByteArray(DeviceInfo.Id, key);

        #endregion

        #region Config from device
        /// <summary>
        /// 设备配置
        /// </summary>
        public Dictionary<string, string> Settings { get; set; }
        /// <summary>
        /// 设备IP地址
        /// </summary>
        public string Address => GetStringValue(RENVITORConst.DeviceSettings.IP);
        /// <summary>
        /// 设备Port
        /// </summary>
        public int Port => GetIntValue(RENVITORConst.DeviceSettings.Port);

        /// <summary>
        /// ClockRate and the int properties after it go through GetIntValue, so a missing entry
        /// reads as 0 instead of failing.
        /// </summary>
        public int ClockRate => GetIntValue(RENVITORConst.DeviceSettings.ClockRate);

        public int SectionLength => GetIntValue(RENVITORConst.DeviceSettings.SectionLength);

        public int ChannelCount => GetIntValue(RENVITORConst.DeviceSettings.ChannelCount);

        public int WaveformLength => GetIntValue(RENVITORConst.DeviceSettings.WaveformLength);

        public float TransParameter => GetFloatValue(RENVITORConst.DeviceSettings.TransParameter);

        private float GetFloatValue(string key)
        {
            TryGetValue(key, out string v);
            // Convert.ToSingle returns 0 for a null string, so a missing key gives 0. Non-numeric
            // text throws FormatException, and parsing follows the current culture.
            return Convert.ToSingle(v);
        }

        private int GetIntValue(string key)
        {
            TryGetValue(key, out string v);
            // Same as GetFloatValue: a missing key gives 0 and non-numeric text throws.
            return Convert.ToInt32(v);
        }

        private string GetStringValue(string key)
        {
            TryGetValue(key, out string v);
            return v;
        }

        public bool TryGetValue(string key, out string value)
        {
            value = null;
            // A null Settings, a missing key and an empty value all give false with value null, so
            // callers never receive an empty string.
            if (Settings?.TryGetValue(key, out value) == true && !string.IsNullOrEmpty(value))
                return true;
            value = null;
            return false;
        }

        #endregion
    }
}
