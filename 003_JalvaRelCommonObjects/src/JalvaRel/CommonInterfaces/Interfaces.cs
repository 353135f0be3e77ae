/*
 * Declares shared contracts for named, change-notifying database objects, signal identifiers that
 * add an address to a device identifier, and timestamped integer states.
 */
using System;
using System.ComponentModel;

namespace JalvaRel.CommonInterfaces
{
    public interface IDbObject : IIdentity, INotifyPropertyChanged
    {
        string Name { get; }
    }
    public interface ISignalIdentifier : IDeviceIdentifier
    {
        int Address { get; }
    }
    public interface ICommonState
    {
        DateTime Time { get; set; }
        int State { get; set; }
    }
}
