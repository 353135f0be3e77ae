/*
 * Keeps device clocks close to the server clock over Modbus through a custom string function that
 * answers "TIME ?;" with a "TIME date time" reply. Sync throttles each device through _syncTime
 * and reads the device time. When the device is off by more than MinDifference, Sync writes the
 * server time either into holding registers or as a TIME command, and can then ask the device to
 * clear datasets dated in the future. SyncSystemTime goes the other way and sets the Windows clock
 * from a device. Sync, SyncSystemTime and CheckIncorrectDates swallow exceptions, so a failed
 * exchange leaves the clocks unchanged.
 */
namespace JalvaRel.Server.DB
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Linq;
    using System.Threading;
    using JalvaRel.Server.DB.DataConfiguration;
    using Modbus.Device;
    using Modbus.Message;

    public sealed class ClockSync
    {
        private static readonly ClockSync current = new ClockSync();
        /// <summary>
        /// Time of the last sync attempt per device id; CheckIncorrect drops entries older than
        /// twice the sync interval.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _syncTime = new ConcurrentDictionary<string, DateTime>();
        const string TIMECOMMANDSTART = "TIME";
        const string TIMECOMMAND = "TIME ?;";
        /// <summary>
        /// Group 1 holds the date digits and group 2 the time digits; FindTime reads both by fixed
        /// positions.
        /// </summary>
        const string TIMEREGEX = @"^TIME (\d+) (\d+)";

        /// <summary>
        /// The Win32 SetSystemTime call takes UTC, which is why SyncSystemTime converts the device
        /// time before SetSysTime.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetSystemTime(ref SYSTEMTIME st);

        public static ClockSync Current => current;

        private void CheckIncorrect()
        {
            try
            {
                // With the default one-minute interval, an entry not refreshed for over 120
                // seconds is dropped, so a device that stopped being polled is treated as new on
                // its next Sync.
                foreach (var item in _syncTime.Where(p => (DateTime.Now - p.Value).TotalSeconds > 2 * _syncInterval.TotalSeconds).ToArray())
                {
                    DateTime d = DateTime.MinValue;
                    _syncTime.TryRemove(item.Key, out d);
                }
            }
            catch { }
        }

        /// <summary>
        /// Keys the same dictionary by the id's decimal string.
        /// </summary>
        public void Sync(ModbusMaster master, byte address, string deviceType, uint deviceId, double deviceoffset, bool useRegisters)
        {
            Sync(master, address, deviceType, deviceId.ToString(), deviceoffset, useRegisters);
        }


        /// <summary>
        /// Reads the device clock and treats it as UTC or as local time according to utc. The
        /// system clock is set only when it differs from now by more than 10 seconds.
        /// </summary>
        public void SyncSystemTime(ModbusMaster master, byte address, string deviceType, bool utc)
        {
            try
            {
                var now = DateTime.UtcNow;
                var time = GetDateTime(address, deviceType, master);                
                if (time.HasValue)
                {
                    // Also rejects the fixed early date that FindTime returns for garbled TIME
                    // replies, since its year is below the accepted range.
                    if (!IsCorrectTime(time.Value)) return;
                    var time2 = time.Value;
                    if (utc) time2 = new DateTime(time2.Ticks, DateTimeKind.Utc);
                    else time2 = new DateTime(time2.Ticks, DateTimeKind.Local).ToUniversalTime();
                    if (Math.Abs((now - time2).TotalSeconds) > 10)
                    {
                        SetSysTime(time2);
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Both year bounds are inclusive.
        /// </summary>
        private static bool IsCorrectTime(DateTime time)
        {
            if (time.Year < 2014 || time.Year > 2500) return false;
            return true;
        }


        /// <summary>
        /// Passes the date and whole seconds only, so any sub-second part of time is dropped.
        /// </summary>
        private void SetSysTime(DateTime time)
        {
            SYSTEMTIME st = new SYSTEMTIME()
            {
                wYear = (short)time.Year, // must be short
                wMonth = (short)time.Month,
                wDay = (short)time.Day,
                wHour = (short)time.Hour,
                wMinute = (short)time.Minute,
                wSecond = (short)time.Second
            };
            SetSystemTime(ref st);
        }

        public void Sync(ModbusMaster master, byte address, string deviceType, string deviceId, double deviceoffset, bool useRegisters)
        {
            try
            {
                CheckIncorrect();
                DateTime previous = DateTime.Now;
                // A device stamped within the last interval is skipped; a new device is stamped
                // now and synced at once.
                if (_syncTime.TryGetValue(deviceId, out previous))
                {
                    if (Math.Abs((DateTime.Now - previous).TotalSeconds) < _syncInterval.TotalSeconds)
                    {
                        return;
                    }
                }
                else
                {
                    _syncTime.TryAdd(deviceId, DateTime.Now);
                }
                // The target is the server clock converted with the device offset; it is computed
                // again for the write below, so the written value follows the read round trip.
                DateTime now = DateTime.Now.ToDeviceTime(deviceoffset);
                var time = GetDateTime(address, deviceType, master);
                if (time.HasValue)
                {
                    // The default threshold is 10 seconds; a reply parsed to FindTime's fallback
                    // date is far enough off to trigger a write.
                    if (Math.Abs((now - time.Value).TotalSeconds) > _minDifference.TotalSeconds)
                    {
                        if (useRegisters)
                            SetDateTimeRegisters(address, DateTime.Now.ToDeviceTime(deviceoffset), deviceType, master);
                        else
                            SetDateTime(address, DateTime.Now.ToDeviceTime(deviceoffset), deviceType, master);

                        // Dataset clearing runs only after a correction and only when the factory
                        // setting enables it.
                        if(ServerVariables.Factory.CheckIncorrectDates) CheckIncorrectDates(master, address, deviceoffset);
                    }
                }
                // The stamp is refreshed only after an attempt completes; on an exception the
                // earlier stamp stays.
                _syncTime[deviceId] = DateTime.Now;
            }
            catch (Exception)
            {

            }
        }

        TimeSpan _minDifference = TimeSpan.FromSeconds(10);
        public TimeSpan MinDifference
        {
            get { return _minDifference; }
            set { _minDifference = value; }
        }

        TimeSpan _syncInterval = TimeSpan.FromMinutes(1);
        public TimeSpan SyncInterval
        {
            get { return _syncInterval; }
            set { _syncInterval = value; }
        }

        /// <summary>
        /// Has no exception handling of its own, so a Modbus failure reaches the caller.
        /// </summary>
        public static DateTime? GetDateTime(byte DeviceAddr, string type, ModbusMaster master)
        {
            UserStrFunctionData time = master.UserStrFunctionCode(DeviceAddr, ASCIIEncoding.ASCII.GetBytes(TIMECOMMAND));
            return FindTime(ASCIIEncoding.ASCII.GetString(time.CustomDataArray.ToArray()));
        }

        /// <summary>
        /// The date group is read as year (digits 0-3), month (4-5) and day (6-7), and the time
        /// group as hour, minute and second in pairs. A reply that matches but is too short or out
        /// of range, such as "TIME 1 2", throws. If the text starts with TIME, the catch then
        /// returns a fixed early date; otherwise it returns null.
        /// </summary>
        public static DateTime? FindTime(string t)
        {
            try
            {
                Match match = Regex.Match(t, TIMEREGEX);
                if (match.Success && match.Groups.Count > 2)
                {
                    string d = match.Groups[1].Value;
                    string time = match.Groups[2].Value;
                    return new DateTime(int.Parse(d.Substring(0, 4)), int.Parse(d.Substring(4, 2)), int.Parse(d.Substring(6, 2)), int.Parse(time.Substring(0, 2)), int.Parse(time.Substring(2, 2)), int.Parse(time.Substring(4, 2)));
                }
                return null;
            }
            catch
            {
                if (!string.IsNullOrEmpty(t) && t.StartsWith(TIMECOMMANDSTART)) return new DateTime(2000, 1, 1);
                return null;
            }
        }

        private void SetDateTimeRegisters(byte DeviceAddr, DateTime time, string type, ModbusMaster master)
        {
            // Writes five registers starting at address 5: month, day, the year's offset from
            // 2000, hour and minute; seconds are not sent.
            master.WriteMultipleRegisters(DeviceAddr, 5, new ushort[] { (ushort)time.Month, (ushort)time.Day, (ushort)(time.Year - 2000), (ushort)time.Hour, (ushort)time.Minute });
        }

        private bool SendCommand(ModbusMaster master, byte DeviceAddr, string command)
        {
            try
            {
                UserStrFunctionData time = master.UserStrFunctionCode(DeviceAddr, ASCIIEncoding.ASCII.GetBytes(command));
                // Counts as success when the device answered with any custom data.
                return time != null && time.CustomDataArray != null && time.CustomDataArray.Count() != 0;
            }
            catch
            {
                return false;
            }
        }
		
		public static string ClearDatasetsAfterCommand(DateTime time)
		{
			// The cutoff is laid out as yyyyMMdd HHmmss in 24-hour form, the same layout as the
			// TIME reply.
			return "CLEARFILESONDATE " + time.ToString("yyyyMMdd HHmmss") + ";";
		}

        public void CheckIncorrectDates(ModbusMaster master, byte DeviceAddr, double deviceoffset = 0)
        {
            try
            {
                ServerLog.Instance.Write("Removing incorrect ('future') datasets", ServerLogType.Time, ServerLogGroup.Message);
                // Datasets later than five minutes after the device's now are cleared, leaving room
                // for small clock skew.
                string command = ClearDatasetsAfterCommand(DateTime.Now.ToDeviceTime(deviceoffset).Add(TimeSpan.FromMinutes(5)));
                // Up to six tries, with a 30-second pause after each failed one, so the calling
                // thread can block for up to three minutes.
                for (int i = 0; i < 6; i++)
                {
                    if (SendCommand(master, DeviceAddr, command))
                        break;
                    Thread.Sleep(30000);
                }   
            }
            catch (Exception)
            {
            }
        }

        public static void SetDateTime(byte DeviceAddr, DateTime time, string type, ModbusMaster master)
        {
            // Uses the layout that FindTime parses; the device's answer is ignored.
            string command = string.Format("TIME {0}{1}{2} {3}{4}{5};", time.Year, time.Month.ToString("D2"),
                time.Day.ToString("D2"), time.Hour.ToString("D2"), time.Minute.ToString("D2"), time.Second.ToString("D2"));
            master.UserStrFunctionCode(DeviceAddr, ASCIIEncoding.ASCII.GetBytes(command));
        }
    }
}
