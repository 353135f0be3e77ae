/*
 * Holds the configuration and latest reading of one Modbus signal: its device, address and data
 * type, the A and B scaling, its group, and the current value with its flags. Assigning Value
 * marks the item as changed. ProcessMinMax can then clear that mark for values outside the
 * configured range, and Clone copies the configuration without the reading.
 */
using System;
using JalvaRel.Data;
using JalvaRel.IO.Core;
using JalvaRel.IO.Readers;
using Modbus.Device;
using MySql.Data.MySqlClient;
using DataTypeModbus = JalvaRel.Data.DataTypeModbus;

namespace JalvaRel.Server.DB
{
    public class ItemData : ISignalValueAddress, ISignalValue
    {
        public bool CreateMessage
        {
            get { return _createMessage; }
            set { _createMessage = value; }
        }
        public long Id { get; set; }
        public long DeviceId { get; set; }
        public uint Address { get; set; }
        private double _value;
        public DataTypeModbus DataType { get; set; }
        public double AbsChange { get; set; }
        private bool? _writeAllValues;
        public float A { get; set; }
        public float B { get; set; }
        public long UniqueDeviceId { get; set; }

        public bool? WriteAllValues
        {
            get { return _writeAllValues; }
            set { _writeAllValues = value; }
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Every assignment marks a change, even when the new value equals the old one.
                HasChanges = true;
            }
        }

        public bool Forecast { get; set; }

        public float Min { get; set; }

        public float Max { get; set; }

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

        public long GroupId { get; set; }

        public bool Faulted { get; set; }

        public DateTime? CustomTimestamp { get; set; }

        /// <summary>
        /// Defaults to true, so new items create messages unless set otherwise.
        /// </summary>
        private bool _createMessage = true;

        public override string ToString()
        {
            return string.Format("{0} ({1}) = {2}", Name, Address, Value);
        }

        public bool IsMonitoring
        {
            get { return GroupType == GroupType.Monitoring || GroupType == GroupType.IndicationMonitoring; }
        }
        public bool IsDiagnostic
        {
            get { return GroupType == GroupType.Diagnostic; }
        }
        /// <summary>
        /// IndicationMonitoring counts both as monitoring and as a group that writes only last
        /// values.
        /// </summary>
        public bool WriteOnlyLastValues
        {
            get { return GroupType == GroupType.Archive || GroupType == GroupType.Conditions || GroupType == GroupType.IndicationMonitoring;}
        }

        /// <summary>
        /// Without a custom timestamp, each read returns the current local time, so two reads can
        /// differ.
        /// </summary>
        public DateTime Time
        {
            get
            {
                if (CustomTimestamp.HasValue)
                    return CustomTimestamp.Value;
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Copies configuration only. Value, HasChanges, Invalid, State, Faulted, CustomTimestamp
        /// and WriteAllValues start at their defaults, and CanUseValueInFunction returns to true.
        /// </summary>
        public ItemData Clone()
        {
            return new ItemData
            {
                Forecast = this.Forecast,
                Min = this.Min,
                Max = this.Max,
                Id =this.Id,
                UniqueDeviceId =this.UniqueDeviceId,
                GroupId=this.GroupId,
                DeviceId = this.DeviceId,
                A =this.A ,
                B =this.B ,
                AbsChange = this.AbsChange ,
                OpcName=this.OpcName ,
                Address=this.Address ,
                DataType=this.DataType ,
                GroupType=this.GroupType ,
                Name=this.Name ,
                CreateMessage=this.CreateMessage
            };
        }

        private bool _canUseValueInFunction = true;

        /// <summary>
        /// A range applies only when Min &lt; Max, so the default 0/0 disables it. With Min=0 and
        /// Max=100, a new Value of 150 clears HasChanges, while 100 keeps it.
        /// </summary>
        public void ProcessMinMax()
        {
            if (Min < Max && HasChanges)
                HasChanges = Value >= Min && Value <= Max;
        }
    }
}
