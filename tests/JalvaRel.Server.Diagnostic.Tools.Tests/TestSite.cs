/*
 * Implements the data-source and connection interfaces in memory for the diagnostic tools' tests.
 * Only stored data goes through MySQL, to the data_store table of the database named by the
 * connection string. The constructor makes the new instance the process-wide
 * DataSourceAdapter.Current, so the tools always read from the most recently created TestSite.
 * Tests fill Setpoints, Values, Messages and RawItems directly, and the query methods filter those
 * lists. Members the tests don't use throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using MySql.Data.MySqlClient;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// The data source the desktop client hands the tools: one object "Site" (id 1) with the devices a test adds,
    /// the raw blocks a test gives, and data_store of the test database (when there is one).
    /// </summary>
    sealed class TestSite : IDataSourceAdapter, IAdapterConnection
    {
        /// <summary>
        /// The single root object, id 1; only it has devices.
        /// </summary>
        readonly GeoObject _site = new GeoObject(null) { Id = 1, Name = "Site", Type = "SUBSTATION" };
        readonly List<Device> _devices = new List<Device>();

        /// <summary>
        /// The stored-data methods open a connection with this string, so only tests that pass one
        /// can use them.
        /// </summary>
        public TestSite(string connectionString = null)
        {
            // Kept as given and used as-is for every stored-data connection.
            ConnectionSettings = connectionString;
            // Tests add settings such as EQUIPMENT_TYPE to this list.
            _site.Settings = new List<GeoObjectSetting>();
            // A static slot: each new TestSite replaces the previous one for all later tool calls.
            DataSourceAdapter.Current = this;
        }

        public string ConnectionSettings { get; }

        public GeoObject Site => _site;

        public List<RawDataItem> RawItems { get; } = new List<RawDataItem>();

        /// <summary>The setpoints, current values (DeviceId = the device's id) and active messages a test gives.</summary>
        public List<Setpoint> Setpoints { get; } = new List<Setpoint>();
        public List<ExtendedValue> Values { get; } = new List<ExtendedValue>();
        public List<Message> Messages { get; } = new List<Message>();

        /// <summary>A device on the site with one group (of channel) holding signals at the addresses, ids id·100 + address.</summary>
        public Device AddDevice(long id, long uniqueNumber, string type, int? channel = null, params int[] addresses)
        {
            // Ids follow the device id: group id·10, signals id·100 + address. AddDevice(31, 3100,
            // "TGA-7", null, 10, 11, 12) gives group 310 and signals 3110, 3111 and 3112.
            var device = new Device(_site) { Id = id, Name = "D" + id, DeviceUniqueNumber = uniqueNumber, DeviceType = type };
            // The one group carries the given channel, null by default.
            var group = new DeviceGroup(device, null) { Id = id * 10, Name = "G", Channel = channel };
            foreach (var address in addresses)
                group.Children.Add(new Signal(group) { Id = id * 100 + address, Address = address, Name = "S" + address, CreateMessage = true });
            device.Children.Add(group);
            _devices.Add(device);
            return device;
        }

        public List<GeoObject> GetRootObjects() => new List<GeoObject> { _site };
        public IEnumerable<GeoObject> GetChildObjects(GeoObject owner) => new GeoObject[0];
        /// <summary>
        /// Devices hang only under the site; any other owner gets an empty list.
        /// </summary>
        public IEnumerable<Device> GetDevices(GeoObject owner) => owner.Id == _site.Id ? _devices : new List<Device>();
        /// <summary>
        /// ToList snapshots the matching setpoints, so setpoints added later are not in the
        /// returned list.
        /// </summary>
        public IEnumerable<Setpoint> GetSetpoints(Device device) => Setpoints.Where(s => s.DeviceId == device.Id).ToList();
        public IEnumerable<ObjectChannelInfo> GetObectChannelInfo(long deviceId) => new ObjectChannelInfo[0];
        public LocalRoleManager GetRoleManager(string mySqlUser) => new LocalRoleManager();

        /// <summary>
        /// Only raw items with the same device id and exactly the same save time match.
        /// </summary>
        public IEnumerable<RawDataItem> GetRawDataItem(long deviceId, DateTime time, bool decompress = true, RawDataMode mode = RawDataMode.All) =>
            RawItems.Where(i => i.DeviceId == deviceId && i.Savetime == time).ToList();

        public StoredData GetStoredData(string key)
        {
            using (var connection = new MySqlConnection(ConnectionSettings))
            {
                connection.Open();
                // The key column is back-quoted because KEY is a reserved word in MySQL.
                var command = new MySqlCommand("select name, data from data_store where `key`=@key", connection);
                command.Parameters.AddWithValue("@key", key);
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? new StoredData { Key = key, Name = reader.IsDBNull(0) ? null : reader.GetString(0), Data = (byte[])reader["data"] } : null;
            }
        }

        public void SetStoredData(StoredData data)
        {
            using (var connection = new MySqlConnection(ConnectionSettings))
            {
                connection.Open();
                // REPLACE removes a row with a clashing unique key before inserting, so a test can
                // store a key again.
                var command = new MySqlCommand("replace into data_store (`key`, name, data) values (@key, @name, @data)", connection);
                command.Parameters.AddWithValue("@key", data.Key);
                command.Parameters.AddWithValue("@name", data.Name);
                command.Parameters.AddWithValue("@data", data.Data);
                command.ExecuteNonQuery();
            }
        }

        public string GetStoredDataSHA1(string key)
        {
            // Nothing stored, or no data, gives null instead of a hash.
            var data = GetStoredData(key)?.Data;
            if (data == null)
                return null;
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        public IEnumerable<ExtendedValue> GetValues(long id, QueryOption option) => throw new NotSupportedException();
        public IEnumerable<ObjectAttribute> GetAttributes(ObjectAttribute owner) => throw new NotSupportedException();
        public IEnumerable<IExpertState> GetExpertStates(long[] deviceKeys) => new IExpertState[0];
        /// <summary>
        /// Returns every message given, whatever the range, settings or ids.
        /// </summary>
        public IEnumerable<Message> GetMessageRange(DateTime from, DateTime to, MessageQuerySettings settings, params long[] ids) => Messages;
        /// <summary>
        /// Filters the device's values down to the requested addresses.
        /// </summary>
        public IEnumerable<ExtendedValue> GetDeviceValuesByAddrs(long deviceUniqueNumber, IEnumerable<int> addresses) =>
            GetDeviceValues(deviceUniqueNumber).Where(v => addresses.Contains(v.Address)).ToList();
        public List<DistObject> GetDistObjects(long? deviceId) => throw new NotSupportedException();
        public byte[] Compress(byte[] data) => throw new NotSupportedException();
        public string GetObjectSettingByKey(long objectId, string key) => throw new NotSupportedException();
        public void SetObjectSetting(long objectId, string key, string value) => throw new NotSupportedException();
        /// <summary>
        /// A value is found through its DeviceId: it counts only if an added device has that id and
        /// the asked unique number.
        /// </summary>
        public IEnumerable<ExtendedValue> GetDeviceValues(long deviceUniqueNumber) =>
            Values.Where(v => _devices.Any(d => d.Id == v.DeviceId && d.DeviceUniqueNumber == deviceUniqueNumber)).ToList();
        /// <summary>
        /// Keeps values stamped at or before the time, so a value an hour after At is left out when
        /// asked for At.
        /// </summary>
        public IEnumerable<ExtendedValue> GetDeviceValuesByAddrsOnDate(long deviceUniqueNumber, IEnumerable<int> addresses, DateTime time) =>
            GetDeviceValuesByAddrs(deviceUniqueNumber, addresses).Where(v => v.Time <= time).ToList();
        public HistoryItem[] GetHistory(DateTime from, DateTime to, long signalId) => throw new NotSupportedException();
    }
}
