/*
 * Persists per-device parameters as DeviceData files, one directory per device id under the
 * dataset directory, with one backup generation. Reads try the main file, then the .bak, then fall
 * back to an empty DeviceData. Writes move the current file to .bak before writing the new one.
 * The typed getters and setters work on the parameters of channel 0. Every get loads the file, and
 * every set does a full load, change and save. Per-device monitor locks serialize this. Because
 * monitors are reentrant, SetValue can hold the lock while calling GetVariableStorage and
 * SaveVariableStorage, which take the same lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RENVITOR.Data;
using RENVITOR.Data.Dataset;

namespace RENVITOR.DataReader
{
    public class VariableStorage : IVariableStorage
    {
        public const string EXT = "gvs";
        public const string FILENAME = "variables.gvs";
        public const string FILENAMEBACKUP = "variables.gvs.bak";

        #region ---- Init & Props ----

        /// <summary>
        /// Guards only the DeviceLocks dictionary, not any file access.
        /// </summary>
        private object Lock { get; } = new object();
        /// <summary>
        /// One lock object per device id. Each is created on first use and never removed.
        /// </summary>
        private Dictionary<string, object> DeviceLocks { get; } = new Dictionary<string, object>();

        public VariableStorage(string datasetDirectory, RENVITORLog log)
        {
            DatasetPath = datasetDirectory;
            if (!Directory.Exists(DatasetPath))
                Directory.CreateDirectory(DatasetPath);

            Log = log;
        }

        public RENVITORLog Log { get; }
        public string DatasetPath { get; }


        /// <summary>
        /// A null deviceId makes the dictionary throw ArgumentNullException. That exception escapes
        /// the callers, because their try blocks sit inside the lock statement.
        /// </summary>
        private object GetDeviceLock(string deviceId)
        {
            lock (Lock)
            {
                if (!DeviceLocks.TryGetValue(deviceId, out var deviceLock))
                {
                    deviceLock = new object();
                    DeviceLocks.Add(deviceId, deviceLock);
                }

                return deviceLock;
            }
        }

        #endregion


        #region ---- File Management ----

        /// <summary>
        /// Returns null for an empty name, a missing file or a parse error (which is logged).
        /// GetVariableStorage relies on that null to try the next fallback.
        /// </summary>
        private DeviceData FromFile(string filename)
        {
            try
            {
                if (string.IsNullOrEmpty(filename))
                    return null;

                if (!File.Exists(filename))
                    return null;

               return DeviceData.Parse( filename);
            }
            catch (Exception exc)
            {
                LogError(exc);
                return null;
            }
        }

        /// <summary>
        /// Order matters: the old .bak is deleted so the move cannot collide, then the current file
        /// becomes the .bak, then the new file is written. After saves of A, B and C, the main file
        /// holds C, the .bak holds B, and A is gone. If writing fails after the move, only the .bak
        /// remains, and GetVariableStorage reads it. Errors are logged, not thrown.
        /// </summary>
        public void SaveVariableStorage(string deviceId, DeviceData data)
        {
            lock (GetDeviceLock(deviceId))
            {
                try
                { 
                    // create device-specific directory
                    var deviceDirectory = Path.Combine(DatasetPath, deviceId);

                    // move this file to .bak
                    var filename = Path.Combine(deviceDirectory, FILENAME);
                    var filenameBak = Path.Combine(deviceDirectory, FILENAMEBACKUP);

                    if (File.Exists(filenameBak))
                        File.Delete(filenameBak);

                    if (File.Exists(filename))
                        File.Move(filename, filenameBak);


                    // On a first save the directory does not exist yet. The earlier Exists checks
                    // simply return false, so creating it here is still in time for the write.
                    if (!Directory.Exists(deviceDirectory))
                        Directory.CreateDirectory(deviceDirectory);


                    // write new file
                    data.Save(filename);
                }
                catch (Exception exc)
                {
                    LogError(exc);
                }
            }    //end lock
        }
        

        /// <summary>
        /// Never returns null. A missing or unreadable main file falls back to the .bak. If both
        /// fail, a new empty DeviceData is returned, and it is not written to disk.
        /// </summary>
        public DeviceData GetVariableStorage(string deviceId)
        {
            lock (GetDeviceLock(deviceId))
            {
                try
                {
                    // load data from device directory
                    var filename = Path.Combine(DatasetPath, deviceId, FILENAME);
                    var data = FromFile(filename);

                    // load .bak if not exists
                    if (data is null)
                    {
                        filename = Path.Combine(DatasetPath, deviceId, FILENAMEBACKUP);
                        data = FromFile(filename);
                    }

                    // create new data
                    if (data is null)
                        data = new DeviceData();

                    // return data
                    return data;
                }
                catch (Exception exc)
                {
                    LogError(exc);
                    return new DeviceData();
                }
            }
        }

        #endregion


        #region ---- Parameters ----

        /// <summary>
        /// CallerMemberName fills in the calling method's name, for example "SaveVariableStorage".
        /// With no log set, the error is dropped.
        /// </summary>
        private void LogError(Exception exc, [CallerMemberName]string caller = "")
            => Log?.Append(caller, exc, RENVITORLogCategory.Error, RENVITORLogType.Error);


        /// <summary>
        /// Returns a boxed value whose CLR type follows the stored DeviceDataType. Types not
        /// handled in the switch, a missing key and any exception all give null. BitConverter uses
        /// the machine's byte order: on little-endian hardware, an Int with bytes 01 00 00 00
        /// returns 1. Data shorter than the type needs throws, and that is logged and gives null.
        /// </summary>
        private object GetValue(string deviceId, string key)
        {
            lock (GetDeviceLock(deviceId))
            {
                try
                {
                    // get stream as DeviceData
                    var data = this.GetVariableStorage(deviceId);
                    if (data is null)
                        return null;

                    // get value
                    if (data.Channels.TryGetValue(0, out var c0) && c0.Parameters.TryGetValue(key, out var value))
                    {
                        switch (value.Type)
                        {
                            case DeviceDataType.Byte:
                                return value.Data[0];
                            case DeviceDataType.SByte:
                                return (sbyte)value.Data[0];
                            case DeviceDataType.Short:
                                return BitConverter.ToInt16(value.Data, 0);
                            case DeviceDataType.UShort:
                                return BitConverter.ToUInt16(value.Data, 0);
                            case DeviceDataType.Float:
                                return BitConverter.ToSingle(value.Data, 0);
                            case DeviceDataType.Int:
                                return BitConverter.ToInt32(value.Data, 0);
                            case DeviceDataType.ByteArray:
                                return value.Data;
                        }
                    }
                }
                catch (Exception exc)
                {
                    LogError(exc);
                }
                return null;
            }
        }
        /// <summary>
        /// The type pattern needs an exact match with no widening. A value stored as Short and read
        /// through GetInt gives null, not the number.
        /// </summary>
        private T? GetValueAs<T>(string deviceId, string key) where T:struct
        {
            if (GetValue(deviceId, key) is T v)
                return v;
            return null;
        }

        public byte? GetByte(string deviceId, string key) => GetValueAs<byte>(deviceId, key);

        /// <summary>
        /// Returns the byte array from data just loaded from the file. Changing it does not change
        /// the stored value unless it is set again.
        /// </summary>
        public byte[] GetByteArray(string deviceId, string key) => GetValue(deviceId, key) as byte[];
        public int? GetInt(string deviceId, string key) => GetValueAs<int>(deviceId, key);

        public float? GetFloat(string deviceId, string key) => GetValueAs<float>(deviceId, key);

        public sbyte? GetSByte(string deviceId, string key) => GetValueAs<sbyte>(deviceId, key);

        public short? GetShort(string deviceId, string key) => GetValueAs<short>(deviceId, key);

        public ushort? GetUShort(string deviceId, string key) => GetValueAs<ushort>(deviceId, key);



        /// <summary>
        /// The key is removed before the selector runs, so a key keeps only one typed entry even
        /// when its type changes. A null selector therefore just deletes the key. The setters use
        /// channel 0, the same channel GetValue reads. SaveVariableStorage catches its own errors,
        /// so a failed write never reaches this catch.
        /// </summary>
        private void SetValue(string deviceId, string key, Action<DeviceDataChannel> selector)
        {
            lock (GetDeviceLock(deviceId))
            {
                try
                {
                    // get stream as DeviceData
                    var data = this.GetVariableStorage(deviceId);
                    var channel = data.GetOrCreate(0);

                    // set value
                    channel.Remove(key);
                    selector?.Invoke(channel);

                    // save data
                    this.SaveVariableStorage(deviceId, data);
                }
                catch (Exception exc)
                {
                    LogError(exc);
                }
            }
        }

        /// <summary>
        /// After SetByte(id, "k", 5), GetByte(id, "k") returns 5 while GetInt(id, "k") returns
        /// null, because the stored type is Byte.
        /// </summary>
        public void SetByte(string deviceId, string key, byte value) => SetValue(deviceId, key, (c) => { c.AddByte(key, value); });


        public void SetByteArray(string deviceId, string key, byte[] value) => SetValue(deviceId, key, (c) => { c.AddByteArray(key, value); });


        public void SetInt(string deviceId, string key, int value) => SetValue(deviceId, key, (c) => { c.AddInt(key, value); });

        public void SetFloat(string deviceId, string key, float value) => SetValue(deviceId, key, (c) => { c.AddFloat(key, value); });


        public void SetSByte(string deviceId, string key, sbyte value) => SetValue(deviceId, key, (c) => { c.AddSByte(key, value); });


        public void SetShort(string deviceId, string key, short value) => SetValue(deviceId, key, (c) => { c.AddShort(key, value); });


        public void SetUShort(string deviceId, string key, ushort value) => SetValue(deviceId, key, (c) => { c.AddUShort(key, value); });

        #endregion

    }
}
