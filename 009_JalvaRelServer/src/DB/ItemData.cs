/*
 * Holds one signal item: its Modbus location (device, address, data type), the A and B scaling
 * factors, the Min..Max range, its group and the last decoded value. Setting Value marks
 * HasChanges, which the register decoder clears again when the value falls outside Min..Max. The
 * group type decides the monitoring, diagnostic and write-only-last flags. Clone copies the
 * configuration but none of the runtime state.
 */
using System;
using JalvaRel.Data;

namespace JalvaRel.Server.DB
{
    public class ItemData : ISignalValueAddress
    {
        bool _createMessage = true;
        bool _canUseValueInFunction = true;
        /// <summary>
        /// Stays null until set, unlike the two flags above, which start true.
        /// </summary>
        private bool? _writeAllValues;
        private double _value;

        public bool CreateMessage
        {
            get { return _createMessage; }
            set { _createMessage = value; }
        }

        public bool? WriteAllValues
        {
            get { return _writeAllValues; }
            set { _writeAllValues = value; }
        }

        public bool Forecast { get; set; }

        public float Min { get; set; }

        public float Max { get; set; }

        public uint Id { get; set; }

        public uint DeviceId { get; set; }

        public uint Address { get; set; }

        public DataType DataType { get; set; }

        public double AbsChange { get; set; }

        public float A { get; set; }

        public float B { get; set; }

        public uint UniqueDeviceId { get; set; }

        public double Value
        {
            get { return _value; }
            set
            {
                // Any assignment, even of the same number, marks the item changed.
                _value = value;
                HasChanges = true;
            }
        }

        public bool CanUseValueInFunction
        {
            get { return _canUseValueInFunction; }
            set { _canUseValueInFunction = value; }
        }

        public bool Invalid { get; set; }

        public int State { get; set; }

        public bool HasChanges { get; set; }

        public string Name { get; set; }

        public string OpcName { get; set; }

        public GroupType GroupType { get; set; }

        public uint GroupId { get; set; }

        public bool Faulted { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}) = {2}", Name, Address, Value);
        }

        public bool IsMonitoring
        {
            get
            {
                return GroupType == GroupType.Monitoring ||
                       GroupType == GroupType.MonitoringCurrent;
            }
        }

        public bool IsDiagnostic
        {
            get { return GroupType == GroupType.Diagnostic; }
        }

        public bool WriteOnlyLastValues
        {
            // True for Current, Setup and MonitoringCurrent, so MonitoringCurrent counts both as
            // monitoring and as last-value-only.
            get { return GroupType == GroupType.Current || GroupType == GroupType.Setup || GroupType == GroupType.MonitoringCurrent; }
        }

        public DateTime? CustomTimestamp { get; set; }

        public DateTime Time
        {
            get {
                // With no custom timestamp the local clock is read on every access, so two reads
                // can differ.
                return CustomTimestamp != null ? (DateTime)CustomTimestamp : DateTime.Now;
            }
        }

        public ItemData Clone()
        {
            // Value, HasChanges, Invalid, State, Faulted, CustomTimestamp, WriteAllValues,
            // AbsChange and CanUseValueInFunction are not copied; the copy starts with their
            // defaults, so CanUseValueInFunction is true again.
            return new ItemData
                       {
                           Forecast = Forecast,
                           Min = Min,
                           Max = Max,
                           Id = Id,
                           UniqueDeviceId = UniqueDeviceId,
                           GroupId = GroupId,
                           DeviceId = DeviceId,
                           A = A,
                           B = B,
                           OpcName = OpcName,
                           Address = Address,
                           DataType = DataType,
                           GroupType = GroupType,
                           Name = Name,
                           CreateMessage = CreateMessage
                       };
        }
    }
}
