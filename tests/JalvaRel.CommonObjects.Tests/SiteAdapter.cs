/*
 * Serves a fixed in-memory site as an IDataSourceAdapter for the object model tests. Objects come
 * from an id-keyed table of (name, type, owner), and devices from a map of device id to owning
 * object. Every call builds new GeoObject, Device and Setpoint instances, so any instance sharing
 * the tests observe comes from the caller's caching. RootQueries and ChildQueries count calls, so
 * tests can check that caching. The assembly attribute runs this assembly's tests one at a time,
 * because they replace the static DataSourceAdapter.Current and clear
 * LocalRoleManager.UserManagers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaRel.CommonObjects.Tests
{
    /// <summary>
    /// In-memory data source: Site(1) { SubA(2, SUBSTATION) { Cell(4, SUBSTATION) }, SubB(3, SUBSTATION) }.
    /// Devices: 10 (key 1001) on SubA, 11 (key 1002) on Cell, 12 (key 1003) on SubB.
    /// </summary>
    class SiteAdapter : IDataSourceAdapter
    {
        public int ChildQueries, RootQueries;
        /// <summary>
        /// GetRoleManager returns this one manager for any user name.
        /// </summary>
        public LocalRoleManager Roles = new LocalRoleManager();
        /// <summary>
        /// Owner 0 marks the Site as the root. GetRootObjects builds it by id rather than by
        /// looking up owner 0.
        /// </summary>
        readonly Dictionary<long, (string name, string type, long owner)> _objects = new Dictionary<long, (string, string, long)>
        {
            [1] = ("Site", "AREA", 0), [2] = ("SubA", "SUBSTATION", 1), [4] = ("Cell", "SUBSTATION", 2), [3] = ("SubB", "SUBSTATION", 1),
        };
        /// <summary>
        /// Device to owner: 10 on SubA (2), 11 on Cell (4), 12 on SubB (3).
        /// </summary>
        readonly Dictionary<long, long> _deviceOwner = new Dictionary<long, long> { [10] = 2, [11] = 4, [12] = 3 };

        public List<GeoObject> GetRootObjects()
        {
            RootQueries++;
            // Each call counts itself and builds a new root object, so returning a cached root is
            // up to the caller.
            return new List<GeoObject> { Make(1, null) };
        }

        /// <summary>
        /// Looking up an id that is not in the table throws KeyNotFoundException. Ids reach this
        /// method only from the table or as the root id 1.
        /// </summary>
        GeoObject Make(long id, GeoObject owner) =>
            new GeoObject(owner) { Id = id, Name = _objects[id].name, Type = _objects[id].type };

        public IEnumerable<GeoObject> GetChildObjects(GeoObject owner)
        {
            ChildQueries++;
            // Children are found by scanning the whole table for entries whose owner is owner.Id.
            // ToList runs the query now, so every call builds its children immediately and
            // ChildQueries counts real loads.
            return _objects.Where(o => o.Value.owner == owner.Id).Select(o => Make(o.Key, owner)).ToList();
        }

        /// <summary>
        /// As an iterator, nothing here runs until the caller enumerates. Each device gets
        /// DeviceUniqueNumber 991 + id and one group with id id * 10, holding signals id * 100 + 1
        /// and id * 100 + 2 at addresses 1 and 2. For example, device 11 gives unique number 1002,
        /// group 110, and signals 1101 and 1102.
        /// </summary>
        public IEnumerable<Device> GetDevices(GeoObject owner)
        {
            foreach (var d in _deviceOwner.Where(p => p.Value == owner.Id))
            {
                var device = new Device(owner) { Id = d.Key, Name = "D" + d.Key, DeviceUniqueNumber = 991 + d.Key, DeviceType = "CDM" };
                var group = new DeviceGroup(device, null) { Id = d.Key * 10, Name = "G" };
                group.Children.Add(new Signal(group) { Id = d.Key * 100 + 1, Address = 1, Name = "S1" });
                group.Children.Add(new Signal(group) { Id = d.Key * 100 + 2, Address = 2, Name = "S2" });
                device.Children.Add(group);
                yield return device;
            }
        }

        /// <summary>
        /// Every device gets a single setpoint (type 2, value 5) for its first signal id * 100 + 1,
        /// so its second signal has none.
        /// </summary>
        public IEnumerable<Setpoint> GetSetpoints(Device device) =>
            new[] { new Setpoint { Id = 1, SignalId = device.Id * 100 + 1, Type = 2, Value = 5 } };

        public LocalRoleManager GetRoleManager(string mySqlUser) => Roles;

        /// <summary>
        /// This member and the ones after it throw NotSupportedException whenever called.
        /// </summary>
        public IEnumerable<ExtendedValue> GetValues(long id, QueryOption option) => throw new NotSupportedException();
        public IEnumerable<ObjectAttribute> GetAttributes(ObjectAttribute owner) => throw new NotSupportedException();
        public IEnumerable<IExpertState> GetExpertStates(long[] deviceKeys) => throw new NotSupportedException();
        public IEnumerable<Message> GetMessageRange(DateTime from, DateTime to, MessageQuerySettings settings, params long[] ids) => throw new NotSupportedException();
        public IEnumerable<ExtendedValue> GetDeviceValuesByAddrs(long deviceUniqueNumber, IEnumerable<int> addresses) => throw new NotSupportedException();
        public IEnumerable<RawDataItem> GetRawDataItem(long deviceId, DateTime time, bool decompress, RawDataMode mode) => throw new NotSupportedException();
        public List<DistObject> GetDistObjects(long? deviceId) => throw new NotSupportedException();
        public byte[] Compress(byte[] data) => throw new NotSupportedException();
        public StoredData GetStoredData(string key) => throw new NotSupportedException();
        public void SetStoredData(StoredData data) => throw new NotSupportedException();
        public string GetStoredDataSHA1(string key) => throw new NotSupportedException();
        public string GetObjectSettingByKey(long objectId, string key) => throw new NotSupportedException();
        public void SetObjectSetting(long objectId, string key, string value) => throw new NotSupportedException();
        public IEnumerable<ObjectChannelInfo> GetObectChannelInfo(long deviceId) => throw new NotSupportedException();
        public IEnumerable<ExtendedValue> GetDeviceValues(long deviceUniqueNumber) => throw new NotSupportedException();
        public IEnumerable<ExtendedValue> GetDeviceValuesByAddrsOnDate(long deviceUniqueNumber, IEnumerable<int> addresses, DateTime time) => throw new NotSupportedException();
        public HistoryItem[] GetHistory(DateTime from, DateTime to, long signalId) => throw new NotSupportedException();
    }
}
