/*
 * Declares the server's storage contract. It covers four alarm lists with two reset calls, a
 * device signal's last value and history at an address, creating a Modbus master for a device, SCL
 * paths for signal ids, and byte blobs kept under a string key. SYSTEMTIME splits a date and time
 * into short fields.
 */
using System;
using System.Collections.Generic;
using JalvaRel.Data;
using JalvaRel.Server.ComplexSignals;
using Modbus.Device;

namespace JalvaRel.Server.DB
{
    public interface IDataStorage
    {
        DateTime? GetPreviousTime(long deviceKey, DateTime savetime);

        void ResetAlarmListObject();
        void ResetAlarmList();
        IAlarmList AlarmListLog { get; }
        IAlarmList AlarmListObject { get; }
        IAlarmList AlarmListMain { get; }
        IAlarmList AlarmListDevice { get; }

        ComplexValue GetLastValue(long deviceKey, int address, out string deviceType);
        List<HistoryItem> GetHistoryConverted(uint address, long deviceKey, DateTime from, DateTime to);
        /// <summary>
        /// The selector maps each history item to T, which must implement ISignalValue.
        /// </summary>
        List<T> GetHistoryAs<T>(uint address, long deviceKey, DateTime from, DateTime to, Func<HistoryItem, T> selector) where T: ISignalValue;
        ModbusMaster CreateMorbusMaster(DeviceInfo device, bool tcp = false);
        List<KeyValuePair<int, string>> GetSclPathsOfSignals(params long[] signalIds);

        byte[] GetStoredData(string key);
        void SetStoredData(string key, byte[] data, string name);
    }

    public struct SYSTEMTIME
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }
}
