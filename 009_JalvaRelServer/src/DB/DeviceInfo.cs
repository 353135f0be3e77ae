/*
 * Holds one device's configuration and runtime state: identity, string attributes keyed by number,
 * read interval, registers, setpoints and group-master links. Several flags are read from
 * attributes on demand and fall back to a default when the key is missing or its value does not
 * parse. ParallelKey decides which devices are polled together. The two Clone methods differ in
 * how deeply they copy, and DropValues resets register state in place.
 */
using System;
using System.Collections.Generic;
using JalvaRel.Server.ComplexSignals;

namespace JalvaRel.Server.DB
{
	public sealed class DeviceInfo
	{
		private readonly List<GroupActivity> _groupActivity = new List<GroupActivity>();
		private readonly Dictionary<uint, string> _attributes = new Dictionary<uint, string>();
		/// <summary>
		/// Defaults to ten seconds. MainMonitoringServer uses ReadSpan as the polling interval of
		/// the device's process.
		/// </summary>
		private TimeSpan _readSpan = TimeSpan.FromSeconds(10);
		private DateTime _savetime = DateTime.Now;
		private DateTime _monitorTime = DateTime.Now;
		private readonly List<Setpoint> _setpoints = new List<Setpoint>();
		private readonly List<ItemData> _registers = new List<ItemData>();

		private DateTime _queryStarted = DateTime.Now;
		
		public bool IsSkippedByGroupMaster { get; set; }
		public DeviceInfo GroupMasterLink { get; set; }

		public bool IsFirstConigRead { get; internal set; }

		public string Title { get; set; }
		
		/// <summary>
		/// True when attribute 16 is missing, does not parse (the exception is caught), or is zero
		/// or less. A value of "1" gives false.
		/// </summary>
		public bool CanSyncClock {
			get {
				try {
					if (_attributes.ContainsKey(16)) {
						return Convert.ToInt32(_attributes[16]) <= 0;
					}
					return true;
				} catch { return true; }
			}
		}
		/// <summary>
		/// True only when attribute 17 parses to a positive number. IgnoreSignalSave applies the
		/// same rule to attribute 20.
		/// </summary>
		public bool ClockSyncSource {
			get {
				try {
					if (_attributes.ContainsKey(17)) {
						return Convert.ToInt32(_attributes[17]) > 0;
					}
					return false;
				} catch { return false; }
			}
		}

		public bool IgnoreSignalSave {
			get {
				try {
					if (_attributes.ContainsKey(20)) {
						return Convert.ToInt32(_attributes[20]) > 0;
					}
					return false;
				} catch { return false; }
			}
		}

		public uint UniqueId { get; set; }
		public string DeviceKey104 { get; set; }
		public uint DeviceAddress104 { get; set; }
		public uint Id { get; set; }
		public double TimeOffset { get; set; }
		public byte Address { get; set; }
		public string Type { get; set; }
		public List<GroupActivity> GroupActivity => _groupActivity;

		public void ResetRegisters(IEnumerable<ItemData> registers)
		{
			_registers.Clear();
			_registers.AddRange(registers);
		}
		
		/// <summary>
		/// Shallow copy: registers and setpoints are the same objects as in the source, so register
		/// changes show in both. Title, GroupActivity, Tag, DeviceKey104, DeviceAddress104 and the
		/// group-link fields are not copied.
		/// </summary>
		public DeviceInfo Clone(bool cloneRegisters)
		{
			var result = new DeviceInfo {UniqueId = UniqueId, Id = Id, TimeOffset = TimeOffset, Address = Address, Type = Type, ReadSpan = ReadSpan, Savetime = Savetime};
			
			result.Setpoints.AddRange(Setpoints);

			if (cloneRegisters) {
				result.Registers.AddRange(Registers);
			}

			foreach (var pair in Attributes) {
				result.Attributes.Add(pair.Key, pair.Value);
			}
			
			return result;
		}

		/// <summary>
		/// Devices with equal keys share a channel and are polled as one group. "DALNORIO" devices get
		/// a key of their own, so they never share a group. Precedence is attributes 2 and 3 as
		/// "a:b", then 5, then 23, then 24, else "$", so all unkeyed devices fall into one "$"
		/// group.
		/// </summary>
		public string ParallelKey {
			get {
				try {
					if (Type == "DALNORIO") {
						return UniqueId.ToString();
					}
					
					if (Attributes.ContainsKey(2) && Attributes.ContainsKey(3)) {
						return string.Format("{0}:{1}", Attributes[2], Attributes[3]);
					}
					if (Attributes.ContainsKey(5)) {
						return Attributes[5];
					}
					if (Attributes.ContainsKey(23)) {
						return Attributes[23];
					}
					if (Attributes.ContainsKey(24)) {
						return Attributes[24];
					}
					return "$";
				} catch {
					return "$";
				}
			}
		}

		public Dictionary<uint, string> Attributes => _attributes;

		public bool AttributeValueEquals(uint key, string value)
		{
			if (Attributes == null) return false;
			// A missing key gives false whatever value is sought.
			return Attributes.ContainsKey(key) ? Attributes[key] == value : false;
		}
		public bool AttributeValueEquals(uint key, Func<string,bool> valueChecer)
		{
			if (Attributes == null) return false;
			return Attributes.ContainsKey(key) ? valueChecer(Attributes[key]) : false;
		}

		public TimeSpan ReadSpan {
			get => _readSpan;
			set => _readSpan = value;
		}

		public DateTime Savetime {
			get => _savetime;
			set => _savetime = value;
		}

		public object Tag { get; set; }

		public DateTime MonitorTime {
			get => _monitorTime;
			set => _monitorTime = value;
		}

		public List<Setpoint> Setpoints => _setpoints;

		public List<ItemData> Registers => _registers;

		/// <summary>
		/// Clears the timestamp override and the fault, change and forecast flags on each register
		/// in place. Registers shared through Clone(true) are therefore reset for every holder.
		/// </summary>
		public void DropValues()
		{
			foreach (var item in _registers) {
				item.CustomTimestamp = null;
				item.Faulted = false;
				item.HasChanges = false;
				item.Forecast = false;
			}
		}

		/// <summary>
		/// Deep for registers, each of which is cloned, but setpoint and group-activity objects are
		/// shared. Savetime, MonitorTime and QueryStarted are not copied and start at construction
		/// time. Group links and skip flags start at their defaults.
		/// </summary>
		public DeviceInfo Clone()
		{
			var di = new DeviceInfo
			{
				Id = Id,
				UniqueId = UniqueId,
				Address = Address,
				TimeOffset = TimeOffset,
				ReadSpan = ReadSpan,
				Type = Type,
				Title = Title
			};
			
			foreach (var attr in Attributes) {
				di.Attributes.Add(attr.Key, attr.Value);
			}

			foreach (var reg in Registers) {
				di.Registers.Add(reg.Clone());
			}

			foreach (var setpoint in Setpoints) {
				di.Setpoints.Add(setpoint);
			}

			foreach (var gr in GroupActivity) {
				di.GroupActivity.Add(gr);
			}
			
			return di;
		}

		public DateTime QueryStarted {
			get => _queryStarted;
			set => _queryStarted = value;
		}

		public override string ToString()
		{
			return $"{Title} (UN={UniqueId})";
		}
	}
}
