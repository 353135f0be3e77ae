/*
 * Shared enumerations for raw-data modes, signal selection, adapter connections, distribution
 * phases, device status and joint kinds.
 */
using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    public enum RawDataMode { SettingsOnly, DataOnly, All, SettingsIncluded, Detail, File }
    public enum SignalSelectionMode { All, WithTrendGroups }
    public enum AdapterConnectionType { MySql, Modbus, Undefined, }
    /// <summary>
    /// Backed by uint, so A, B and C are 0, 1 and 2.
    /// </summary>
    public enum DistPhase : uint { A, B, C, }
    public enum DeviceStatus { Good, GotErrors, Inactive, }
    public enum JointType : uint { Default, SingleType, MultipleType, CableToAir, AirToCable, Horizontal, ManualJoint, Closed, Dirty, }
}
