/*
 * Decorates another adapter. Only the root object list goes through the shared cache, under a key
 * unique to this wrapper. Every other member passes its arguments straight to the wrapped adapter
 * and returns its result unchanged. Nothing is invalidated on writes, because no written data is
 * held here.
 */
using System;
using System.Collections.Generic;
using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects.Database
{
    /// <summary>
    /// Wraps the host's adapter. The site tree (root objects) is kept in the shared
    /// <see cref="DataChace"/> so every caller works on the same, lazily loaded objects; values,
    /// states and messages are always read through.
    /// </summary>
    public class DataAdapterCacheWrapper : IDataSourceAdapter
    {
        /// <summary>
        /// The tree is dropped when it has not been asked for during this time.
        /// </summary>
        private static readonly TimeSpan RootLifeSpan = TimeSpan.FromMinutes(5);

        private readonly IDataSourceAdapter _source;
        /// <summary>
        /// A new Guid per instance means two wrappers never share a cached root list, even over the
        /// same source adapter, and each new wrapper begins with no cached entry.
        /// </summary>
        private readonly string _rootKey = "ROOTS:" + Guid.NewGuid();

        /// <summary>
        /// The source is not checked; with null, the first forwarded call throws
        /// NullReferenceException.
        /// </summary>
        public DataAdapterCacheWrapper(IDataSourceAdapter source)
        {
            _source = source;
        }

        public List<GeoObject> GetRootObjects()
        {
            // The lambda defers _source.GetRootObjects until the cache has to fill this key, so
            // the wrapped adapter is not queried here when an entry is already held.
            return DataChace.Instance.GetOrAddGet(_rootKey, RootLifeSpan, false, () => _source.GetRootObjects());
        }

        /// <summary>
        /// Children, devices and setpoints are read from the wrapped adapter on every call; only
        /// the root list is held.
        /// </summary>
        public IEnumerable<GeoObject> GetChildObjects(GeoObject owner) => _source.GetChildObjects(owner);

        public IEnumerable<Device> GetDevices(GeoObject owner) => _source.GetDevices(owner);

        public IEnumerable<Setpoint> GetSetpoints(Device device) => _source.GetSetpoints(device);

        public IEnumerable<ExtendedValue> GetValues(long id, QueryOption option) => _source.GetValues(id, option);

        public IEnumerable<ObjectAttribute> GetAttributes(ObjectAttribute owner) => _source.GetAttributes(owner);

        public LocalRoleManager GetRoleManager(string mySqlUser) => _source.GetRoleManager(mySqlUser);

        public IEnumerable<IExpertState> GetExpertStates(long[] deviceKeys) => _source.GetExpertStates(deviceKeys);

        public IEnumerable<Message> GetMessageRange(DateTime from, DateTime to, MessageQuerySettings settings, params long[] ids)
            => _source.GetMessageRange(from, to, settings, ids);

        public IEnumerable<ExtendedValue> GetDeviceValuesByAddrs(long deviceUniqueNumber, IEnumerable<int> addresses)
            => _source.GetDeviceValuesByAddrs(deviceUniqueNumber, addresses);

        public IEnumerable<RawDataItem> GetRawDataItem(long deviceId, DateTime time, bool decompress = true, RawDataMode mode = RawDataMode.All)
            => _source.GetRawDataItem(deviceId, time, decompress, mode);

        public List<DistObject> GetDistObjects(long? deviceId) => _source.GetDistObjects(deviceId);

        public byte[] Compress(byte[] data) => _source.Compress(data);

        public StoredData GetStoredData(string key) => _source.GetStoredData(key);

        /// <summary>
        /// Writes go straight to the source; no cached entry needs refreshing.
        /// </summary>
        public void SetStoredData(StoredData data) => _source.SetStoredData(data);

        public string GetStoredDataSHA1(string key) => _source.GetStoredDataSHA1(key);

        public string GetObjectSettingByKey(long objectId, string key) => _source.GetObjectSettingByKey(objectId, key);

        public void SetObjectSetting(long objectId, string key, string value) => _source.SetObjectSetting(objectId, key, value);

        public IEnumerable<ObjectChannelInfo> GetObectChannelInfo(long deviceId) => _source.GetObectChannelInfo(deviceId);

        public IEnumerable<ExtendedValue> GetDeviceValues(long deviceUniqueNumber) => _source.GetDeviceValues(deviceUniqueNumber);

        public IEnumerable<ExtendedValue> GetDeviceValuesByAddrsOnDate(long deviceUniqueNumber, IEnumerable<int> addresses, DateTime time)
            => _source.GetDeviceValuesByAddrsOnDate(deviceUniqueNumber, addresses, time);

        /// <summary>
        /// Like the other members here, history is never cached; each call reaches the wrapped
        /// adapter.
        /// </summary>
        public HistoryItem[] GetHistory(DateTime from, DateTime to, long signalId) => _source.GetHistory(from, to, signalId);
    }
}
