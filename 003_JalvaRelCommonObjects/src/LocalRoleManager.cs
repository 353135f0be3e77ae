/*
 * Holds per-user access rights and answers permission checks for objects, devices, device keys and
 * schematics. Managers come from DataSourceAdapter.Current and are cached per user name in
 * UserManagers. Current holds the active manager; it starts as an uninitialized manager that
 * permits everything. Every check allows everything until the manager is initialized and has
 * roles. After that, an id is allowed only when its grant map holds true for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalvaRel.CommonObjects
{
    public class LocalRoleManager
    {
        public static LocalRoleManager Current { get; set; } = new LocalRoleManager();

        public static ConcurrentDictionary<string, LocalRoleManager> UserManagers { get; } = new ConcurrentDictionary<string, LocalRoleManager>();

        public static LocalRoleManager Get(string mySqlUser)
        {
            // On a miss the manager is fetched and offered to the cache. TryAdd keeps whichever
            // instance got there first, but the freshly fetched one is returned either way.
            if (!UserManagers.TryGetValue(mySqlUser, out var manager))
            {
                var rm = DataSourceAdapter.Current.GetRoleManager(mySqlUser);
                UserManagers.TryAdd(mySqlUser, rm);
                return rm;
            }
            return manager;
        }
        public static async Task<LocalRoleManager> GetAsync(string mySqlUser)
        {
            if (!UserManagers.TryGetValue(mySqlUser, out LocalRoleManager manager))
            {
                // Same as Get, with the fetch run on the thread pool.
                var m = await Task.Run(() => DataSourceAdapter.Current.GetRoleManager(mySqlUser));
                UserManagers.TryAdd(mySqlUser, m);
                return m;
            }
            return manager;
        }

        public bool IsInitialized { get; set; }

        public List<LocalRole> Roles { get; } = new List<LocalRole>();

        public List<long> UserRoles { get; } = new List<long>();

        public ConcurrentDictionary<long, bool> ObjectGrants { get; } = new ConcurrentDictionary<long, bool>();

        public ConcurrentDictionary<long, bool> DeviceIdGrants { get; } = new ConcurrentDictionary<long, bool>();

        public ConcurrentDictionary<long, bool> DeviceKeyGrants { get; } = new ConcurrentDictionary<long, bool>();

        public ConcurrentDictionary<Guid, bool> SchematicGrants { get; } = new ConcurrentDictionary<Guid, bool>();

        public static async Task Refresh(string mySqlUser)
        {
            try
            {
                // Clears the cached managers of every user, not only this one, then reloads
                // Current. If the fetch throws, the exception is swallowed: Current stays as it
                // was, while the cache remains empty.
                UserManagers.Clear();
                Current = await Task.Run(() => DataSourceAdapter.Current.GetRoleManager(mySqlUser));
            }
            catch
            {

            }
        }

        

        /// <summary>
        /// False when no schematic grants exist, even if the manager is initialized.
        /// </summary>
        public bool HasSchematicPreferences => IsInitialized && SchematicGrants.Count > 0;
        public bool IsSchematicPermitted(Guid id)
        {
            if (!IsInitialized)
                return true;
            if (Roles.Count == 0)
                return true;
            // Example: an initialized manager with one role and a grant of true for an id allows
            // that id. An id missing from the map is denied, and so is one mapped to false. The
            // object, device id and device key checks below follow the same rule.
            if (SchematicGrants.TryGetValue(id, out var result))
            {
                return result;
            }
            else
                return false;
        }

        public bool IsObjectPermitted(long objectId)
        {
            if (!IsInitialized)
                return true;
            if (Roles.Count == 0)
                return true;
            if (ObjectGrants.TryGetValue(objectId, out var result))
            {
                return result;
            }
            else
                return false;
        }
        public bool IsDeviceIdPermitted(long deviceId)
        {
            if (!IsInitialized)
                return true;
            if (Roles.Count == 0)
                return true;
            if (DeviceIdGrants.TryGetValue(deviceId, out bool result))
            {
                return result;
            }
            else
                return false;
        }
        public bool IsDeviceKeyPermitted(long deviceId)
        {
            if (!IsInitialized)
                return true;
            if (Roles.Count == 0)
                return true;
            if (DeviceKeyGrants.TryGetValue(deviceId, out bool result))
            {
                return result;
            }
            else
                return false;
        }
        /// <summary>
        /// Фильтрует массив устройств по привилегиям текущего пользователя.
        /// </summary>
        public IEnumerable<Device> FilterDevices(IEnumerable<Device> devices)
        {
            // Null in gives null out. The filter is lazy, so grants are read when the result is
            // enumerated, not when this method is called.
            if (devices == null)
                return null;
            return devices.Where(d => IsDeviceIdPermitted(d.Id));
        }
        /// <summary>
        /// Фильтрует массив объектов по привилегиям текущего пользователя.
        /// </summary>
        public IEnumerable<GeoObject> FilterObjects(IEnumerable<GeoObject> objects)
        {
            // Same lazy filtering, applied by object Id.
            if (objects == null)
                return null;
            return objects.Where(d => IsObjectPermitted(d.Id));
        }
    }

    public class LocalRole
    {
        public long Id { get; set; }

        public string Name { get; set; }
    }

    public class LocalRoleBinding
    {
        public const string KEY_SCHEMATIC = "SCHEMATIC";

        public long? RoleId { get; set; }

        public string Key { get; set; }

        public string Binding { get; set; }
    }
}
