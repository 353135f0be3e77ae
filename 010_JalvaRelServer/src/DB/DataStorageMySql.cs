/*
 * Implements the IDataStorage contract as a thin pass-through layer. Every query and stored-blob
 * call goes straight to the static SqlCommands helper, and Modbus master creation goes to
 * ComplexReader. The only state it keeps is the four alarm lists. These are built in the
 * constructor and can be rebuilt later, either all together or just the object list.
 */
using JalvaRel.Data;
using JalvaRel.Server.ComplexSignals;
using Modbus.Device;
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.DB
{
    public class DataStorageMySql : IDataStorage
    {
        public DataStorageMySql()
        {
            // Fills all four alarm list properties, so none of them is null once construction
            // finishes.
            ResetAlarmList();
        }

        public DateTime? GetPreviousTime(long deviceKey, DateTime savetime)
        {
            return SqlCommands.GetPreviousTime(deviceKey, savetime);
        }

        #region Implementation of IDataStorage

        public IAlarmList AlarmListLog { get; private set; }
        public IAlarmList AlarmListObject { get; private set; }
        public IAlarmList AlarmListMain { get; private set; }
        public IAlarmList AlarmListDevice { get; private set; }

        public ModbusMaster CreateMorbusMaster(DeviceInfo device, bool tcp = false)
        {
            return ComplexReader.CreateMorbusMaster(device, tcp);
        }

        public List<T> GetHistoryAs<T>(uint address, long deviceKey, DateTime from, DateTime to, Func<HistoryItem, T> selector) where T : ISignalValue
        {
            return SqlCommands.GetHistoryAs<T>(address,deviceKey,from,to,selector);
        }

        public List<HistoryItem> GetHistoryConverted(uint address, long deviceKey, DateTime from, DateTime to)
        {
            return SqlCommands.GetHistoryConverted(address, deviceKey, from, to);
        }

        public ComplexValue GetLastValue(long deviceKey, int address, out string deviceType)
        {
            return SqlCommands.GetLastValue(deviceKey, address, out deviceType);
        }

        public byte[] GetStoredData(string key)
        {
            return SqlCommands.GetStoredData(key);
        }

        public void SetStoredData(string key, byte[] data, string name)
        {
            SqlCommands.SetStoredData(key,data,name);
        }

        /// <summary>
        /// Assigns a fresh list from AlarmList.Init to each property; anyone still holding an
        /// earlier instance keeps that old object rather than the new one.
        /// </summary>
        public void ResetAlarmList()
        {
            AlarmListObject = AlarmList.Init(AlarmObject.ObjectAlarmList);
            AlarmListMain = AlarmList.Init(AlarmObject.MainAlarmList);
            AlarmListDevice = AlarmList.Init(AlarmObject.DeviceAlarmList);
            AlarmListLog = AlarmList.Init(AlarmObject.LogAlarmList);
        }

        /// <summary>
        /// Rebuilds only the object alarm list; the main, device and log lists keep their current
        /// instances.
        /// </summary>
        public void ResetAlarmListObject()
        {
            AlarmListObject = AlarmList.Init(AlarmObject.ObjectAlarmList);
        }

        public List<KeyValuePair<int, string>> GetSclPathsOfSignals(params long[] signalIds)
        {
            return SqlCommands.GetSclPathsOfSignals(signalIds);
        }

        #endregion
    }
}
