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
    }
}
