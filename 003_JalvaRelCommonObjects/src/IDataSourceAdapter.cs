using System;
using System.Collections.Generic;
using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// The source the client object model reads from (the host sets one in
    /// <see cref="DataSourceAdapter.Current"/>).
    /// </summary>
    public interface IDataSourceAdapter
    {
        /// <summary>
        /// The top objects of the site tree.
        /// </summary>
        List<GeoObject> GetRootObjects();

        IEnumerable<GeoObject> GetChildObjects(GeoObject owner);

        /// <summary>
        /// The devices of an object, with their groups and signals.
        /// </summary>
        IEnumerable<Device> GetDevices(GeoObject owner);

        /// <summary>
        /// The setpoints of every signal of a device.
        /// </summary>
        IEnumerable<Setpoint> GetSetpoints(Device device);

        IEnumerable<ExtendedValue> GetValues(long id, QueryOption option);

        /// <summary>
        /// Child attributes of an attribute; null gives the root attributes.
        /// </summary>
        IEnumerable<ObjectAttribute> GetAttributes(ObjectAttribute owner);

        LocalRoleManager GetRoleManager(string mySqlUser);

        IEnumerable<IExpertState> GetExpertStates(long[] deviceKeys);

        IEnumerable<Message> GetMessageRange(DateTime from, DateTime to, MessageQuerySettings settings, params long[] ids);

        IEnumerable<ExtendedValue> GetDeviceValuesByAddrs(long deviceUniqueNumber, IEnumerable<int> addresses);

        IEnumerable<RawDataItem> GetRawDataItem(long deviceId, DateTime time, bool decompress = true, RawDataMode mode = RawDataMode.All);

        /// <summary>
        /// The lines (cable routes) with their segments; deviceId null gives all of them.
        /// </summary>
        List<DistObject> GetDistObjects(long? deviceId);

        byte[] Compress(byte[] data);

        StoredData GetStoredData(string key);

        void SetStoredData(StoredData data);

        /// <summary>
        /// SHA1 of the stored data under key; null or empty when nothing is stored.
        /// </summary>
        string GetStoredDataSHA1(string key);

        string GetObjectSettingByKey(long objectId, string key);

        void SetObjectSetting(long objectId, string key, string value);

        IEnumerable<ObjectChannelInfo> GetObectChannelInfo(long deviceId);

        IEnumerable<ExtendedValue> GetDeviceValues(long deviceUniqueNumber);

        IEnumerable<ExtendedValue> GetDeviceValuesByAddrsOnDate(long deviceUniqueNumber, IEnumerable<int> addresses, DateTime time);

        HistoryItem[] GetHistory(DateTime from, DateTime to, long signalId);
    }
}
