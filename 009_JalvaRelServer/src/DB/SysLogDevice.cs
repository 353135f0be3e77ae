/*
 * Writes per-device diagnostic events to the sys_log_device table and removes rows older than a
 * retention span. The static constructor creates the table if it is absent, builds the shared
 * instance and reads the retention depth from server settings. AddLogEntry appends a batch, then
 * starts a background task that deletes rows older than now minus LogSpan, no more often than
 * about once an hour. A depth of zero or less turns off both writing and pruning.
 */
using System;
using System.Threading.Tasks;
using JalvaRel.Data;

namespace JalvaRel.Server.DB
{
	public class SysLogDevice
	{
		/// <summary>
		/// Defaults to 365 days and is replaced only by a positive DiagnosticLogDepth, read as
		/// days.
		/// </summary>
		internal static TimeSpan LogSpan { get; private set; } = TimeSpan.FromDays(365);

		static SysLogDevice()
		{
			Current = new SysLogDevice();
			SqlCommands.ExecuteScrypt(
				"CREATE TABLE IF NOT EXISTS sys_log_device (" +
				"  id bigint(20) NOT NULL AUTO_INCREMENT," +
				"  id_device int(11) UNSIGNED NOT NULL," +
				"  device_channel int(11) NOT NULL," +
				"  time TIMESTAMP NOT NULL," +
				"  event_type int(11) NOT NULL," +
				"  event_sub_type int(11) NOT NULL," +
				"  value int(11) NOT NULL," +
				"  message text DEFAULT NULL," +
				"  PRIMARY KEY(id)," +
				"  INDEX IDX_sys_log_device_time(id_device, time)," +
				"  CONSTRAINT FK_sys_log_device_dat_device_id_device FOREIGN KEY(id_device)" +
				"  REFERENCES dat_device(id_device) ON DELETE CASCADE ON UPDATE NO ACTION" +
				"  )" +
				"  ENGINE = INNODB" +
				"  AUTO_INCREMENT = 1" +
				"  ROW_FORMAT = COMPRESSED; ");
			SetLogSpan();
		}

		public static void SetLogSpan()
		{
			try
			{
				// A depth of zero or less keeps the previous span, and any exception while reading
				// the settings is swallowed.
				if (ServerVariables.Factory.DiagnosticLogDepth > 0)
				{
					LogSpan = TimeSpan.FromDays(ServerVariables.Factory.DiagnosticLogDepth);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Set while Cleanup runs so that AddLogEntry does not queue another task meanwhile.
		/// </summary>
		private bool _isProcessing;

		public static SysLogDevice Current { get; }

		private DateTime _lastClearTime = DateTime.MinValue;
		private readonly object _lock = new object();
		private readonly object _lockClear = new object();

		public void AddLogEntry(SysLogDeviceEntry[] items)
		{
			try
			{
				if (ServerVariables.Factory.DiagnosticLogDepth <= 0)
				{
					return;
				}
				SqlCommands.AppendLogMessages(items);
				if (!_isProcessing && TimeToCleanup())
				{
					Task.Factory.StartNew(Cleanup);
				}
			}
			catch (Exception)
			{
			}
		}

		private bool TimeToCleanup()
		{
			return (DateTime.Now - _lastClearTime).TotalHours > 1;
		}

		private void Cleanup()
		{
			lock (_lock)
			{
				_isProcessing = true;
				try
				{
					// Checked again under the lock, so a second queued task that waited for the
					// first one finds the hour not yet passed and deletes nothing.
					if (TimeToCleanup())
					{
						_lastClearTime = DateTime.Now;
						SqlCommands.ClearSysLogDevice(DateTime.Now.Subtract(LogSpan));
					}
				}
				catch
				{
				}
				finally
				{
					_isProcessing = false;
				}
			}
		}
	}

	public class SysLogDeviceEntry
	{
		public SysLogDeviceEntry(DateTime time, uint idDevice, int channel, SysLogEventType type, int subType, int value, string message)
		{
			Time = time;
			IdDevice = idDevice;
			Channel = channel;
			Type = type;
			SubType = subType;
			Value = value;
			Message = message;
		}

		public DateTime Time { get; }
		public uint IdDevice { get; }
		public int Channel { get; }
		public SysLogEventType Type { get; }
		public int SubType { get; }
		public int Value { get; }
		public string Message { get; }
	}
}
