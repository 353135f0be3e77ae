/*
 * Runtime record for one polled device: identity and address, a string attribute map keyed by
 * DeviceAttribute codes, register values, setpoints, group-master conditions and several
 * timestamps. CanSyncClock, ClockSyncSource, IgnoreSignalSave and ParallelKey are derived from the
 * attribute map on every read. Reset and DropValues clear register state to two different depths,
 * and Clone copies a device for analysis. Collections are exposed as fixed instances and are only
 * changed in place.
 */
using JalvaRel.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JalvaRel.Server.DB
{
    public sealed class DeviceInfo
    {
        public List<IDataBlock> LastBlocks { get; } = new List<IDataBlock>();

        public void SetLastBlocks(IEnumerable<IDataBlock> blocks)
        {
            try
            {
                // Locking the list instance itself lets code that also locks LastBlocks see either
                // the old set or the full new one. If enumerating blocks throws after Clear, the
                // error is swallowed and the list keeps whatever was already added.
                lock (LastBlocks)
                {
                    LastBlocks.Clear();
                    LastBlocks.AddRange(blocks);
                }
            }
            catch
            {

            }
        }

        public void CleanupClearLastBlocks()
        {
            try
            {
                lock (LastBlocks)
                {
                    LastBlocks.Clear();
                }
            }
            catch
            {

            }
        }

        public bool UseReadTime { get; set; } = true;

        public bool IsSkippedByGroupMaster { get; set; }

        public DeviceInfo GroupMasterLink { get; set; }

        public bool IsFirstConigRead { get; internal set; }

        public string Title { get; set; }

        public bool CanSyncClock
        {
            get
            {
                try
                {
                    // Syncing stays on by default: a missing attribute, or a value that does not
                    // convert to an integer, leaves it allowed. "1" turns it off and "0" keeps it
                    // on.
                    if (_attributes.ContainsKey(((long)DeviceAttribute.ClockSyncDisabled)))
                        return Convert.ToInt32(_attributes[((long)DeviceAttribute.ClockSyncDisabled)]) <= 0;
                    return true;
                }
                catch
                {
                    return true;
                }
            }
        }

        public void Reset()
        {
            // Unlike DropValues, Reset also sets each value to NaN and each state to -1, and
            // pushes both timestamps back to DateTime.MinValue. Forecast is left as it is.
            Savetime = DateTime.MinValue;
            MonitorTime = DateTime.MinValue;

            foreach (var r in Registers)
            {
                r.Value = Double.NaN;
                r.HasChanges = false;
                r.CustomTimestamp = null;
                r.Faulted = false;
                r.Invalid = false;
                r.State = -1;
            }
        }

        public bool ClockSyncSource
        {
            get
            {
                try
                {
                    // The opposite default: only an attribute that converts to an integer above
                    // zero makes the device a clock source.
                    if (_attributes.ContainsKey(((long)DeviceAttribute.ClockSyncSource)))
                        return Convert.ToInt32(_attributes[((long)DeviceAttribute.ClockSyncSource)]) > 0;
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IgnoreSignalSave
        {
            get
            {
                try
                {
                    // Same rule as ClockSyncSource: only a positive integer value sets this flag.
                    if (_attributes.ContainsKey(((long)DeviceAttribute.IgnoreSignalSave)))
                        return Convert.ToInt32(_attributes[((long)DeviceAttribute.IgnoreSignalSave)]) > 0;
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        public long UniqueId { get; set; }

        public string DeviceKey104 { get; set; }

        public uint DeviceAddress104 { get; set; }

        public long Id { get; set; }
        public double TimeOffset { get; set; }
        public Byte Address { get; set; }
        public string Type { get; set; }
        readonly List<GroupActivity> _groupActivity = new List<GroupActivity>();
        /// <summary>
        /// Group masters
        /// </summary>
        public List<GroupActivity> GroupActivity
        {
            get { return _groupActivity; }
        }

        public void ResetRegisters(IEnumerable<ItemData> registers)
        {
            _registers.Clear();
            // Replaces the contents of the existing list, so code holding the Registers reference
            // sees the new set.
            _registers.AddRange(registers);
        }

        public string ParallelKey
        {
            get
            {
                try
                {
                    // DALNORIO devices never share a line, so each gets its own key.
                    if (this.Type == DeviceType.DALNORIO)
                    {
                        return UniqueId.ToString();
                    }

                    // Both TCP attributes are needed; with only an address, the lookup falls
                    // through to the serial port and then the BLE keys. Example: host "h" and port
                    // "p" give "h:p".
                    if (Attributes.ContainsKey((int)DeviceAttribute.TCPIP) && Attributes.ContainsKey((int)DeviceAttribute.TCPPort))
                    {
                        return string.Format("{0}:{1}", Attributes[(int)DeviceAttribute.TCPIP], Attributes[(int)DeviceAttribute.TCPPort]);
                    }
                    else if (Attributes.ContainsKey((int)DeviceAttribute.COMPort))
                    {
                        return Attributes[(int)DeviceAttribute.COMPort];
                    }
                    else if (Attributes.ContainsKey((int)DeviceAttribute.BLEAdress))
                    {
                        return Attributes[(int)DeviceAttribute.BLEAdress];
                    }
                    else if (Attributes.ContainsKey((int)DeviceAttribute.BLEGW))
                    {
                        return Attributes[(int)DeviceAttribute.BLEGW];
                    }

                    // Every device without a line attribute shares this key.
                    return "$";
                }
                catch
                {
                    return "$";
                }
            }
        }

        readonly Dictionary<long, string> _attributes = new Dictionary<long, string>();
        public Dictionary<long, string> Attributes
        {
            get { return _attributes; }
        }

        public bool AttributeValueEquals(uint key, string value)
        {
            // Plain string equality, so case and spacing must match; a missing key gives false.
            if (Attributes != null && Attributes.ContainsKey(key))
            {
                return Attributes[key] == value;
            }
            return false;
        }

        public bool AttributeValueEquals(uint key, Func<string, bool> valueChecer)
        {
            if (Attributes != null && Attributes.ContainsKey(key))
            {
                // The checker is called only when the key exists.
                return valueChecer(Attributes[key]);
            }
            return false;
        }

        TimeSpan _readSpan = TimeSpan.FromSeconds(10);
        public TimeSpan ReadSpan
        {
            get { return _readSpan; }
            set { _readSpan = value; }
        }

        /// <summary>
        /// Savetime, MonitorTime and QueryStarted start at construction time, not at MinValue.
        /// </summary>
        DateTime _savetime = DateTime.Now;
        /// <summary>
        /// Save time
        /// </summary>
        public DateTime Savetime
        {
            get { return _savetime; }
            set { _savetime = value; }
        }

        /// <summary>
        /// Объект, с которым можно как-то связать устройство..
        /// </summary>
        public Object Tag { get; set; }

        /// <summary>
        /// Time band with groups
        /// </summary>
        public DateTime MonitorTime
        {
            get { return _monitorTime; }
            set { _monitorTime = value; }
        }

        readonly List<Setpoint> _setpoints = new List<Setpoint>();
        /// <summary>
        /// Registers with settings
        /// </summary>
        public List<Setpoint> Setpoints
        {
            get { return _setpoints; }
        }

        readonly List<ItemData> _registers = new List<ItemData>();
        /// <summary>
        /// Registers with data
        /// </summary>
        public List<ItemData> Registers
        {
            get { return _registers; }
        }

        DateTime _monitorTime = DateTime.Now;
        /// <summary>
        /// Drop current values
        /// </summary>
        public void DropValues()
        {
            // Keeps Value and State, so the last readings survive; only the flags and the custom
            // timestamp are cleared.
            foreach (var i in _registers)
            {
                i.CustomTimestamp = null;
                i.Faulted = false;
                i.HasChanges = false;
                i.Forecast = false;
            }
        }
        /// <summary>
        /// Clone info for analysis
        /// </summary>
        /// <returns></returns>
        public DeviceInfo Clone(bool cloneRegisters)
        {
            // Only these scalar fields are copied. Times, Tag, UseReadTime, LastBlocks, the 104
            // fields and the group-master link start at their defaults in the copy.
            DeviceInfo di = new DeviceInfo() { Id = this.Id, UniqueId = this.UniqueId, Address = this.Address, TimeOffset = this.TimeOffset, ReadSpan = this.ReadSpan, Type = this.Type, Title = this.Title };
            foreach (var i in this.Attributes)
            {

                // Fills a new dictionary with the same strings, so attribute edits on the copy do
                // not reach the source.
                di.Attributes.Add(i.Key, i.Value);
            }
            if (cloneRegisters)
            {
                foreach (var i in this.Registers)
                {
                    // Registers are copied with ItemData.Clone. Without cloneRegisters the copy
                    // has an empty register list.
                    di.Registers.Add(i.Clone());
                }
            }
            foreach (var i in this.Setpoints)
            {
                // Setpoints and group activities are shared by reference, not copied.
                di.Setpoints.Add(i);
            }
            foreach (var i in this.GroupActivity)
            {
                di.GroupActivity.Add(i);
            }
            return di;
        }

        public DeviceInfo Clone()
        {
            // Same result as Clone(true).
            DeviceInfo di = new DeviceInfo() { Id = this.Id, UniqueId = this.UniqueId, Address = this.Address, TimeOffset = this.TimeOffset, ReadSpan = this.ReadSpan, Type = this.Type, Title = this.Title };
            foreach (var i in this.Attributes)
            {
                di.Attributes.Add(i.Key, i.Value);
            }
            foreach (var i in this.Registers)
            {
                di.Registers.Add(i.Clone());
            }
            foreach (var i in this.Setpoints)
            {
                di.Setpoints.Add(i);
            }
            foreach (var i in this.GroupActivity)
            {
                di.GroupActivity.Add(i);
            }
            return di;
        }

        DateTime _queryStarted = DateTime.Now;
        public DateTime QueryStarted
        {
            get { return _queryStarted; }
            set { _queryStarted = value; }
        }


        public override string ToString()
        {
            return $"{Title} (UN={UniqueId})";
        }
    }
}
