/*
 * Keeps device clocks close to the server clock over a Modbus master, using text commands sent
 * with UserStrFunctionCode, and can also set the Windows system clock from a device. Sync is the
 * main path. It rate-limits each device id through _syncTime and reads the device time with
 * GetDateTime and FindTime. When the gap exceeds MinDifference, it writes a new time either as a
 * "TIME" string or into holding registers, and can then ask the device to drop datasets stamped
 * after that time. SyncSystemTime runs the other way, through SetSysTime and the kernel32
 * SetSystemTime import. Device failures are swallowed, so callers see only the effect on the
 * clocks.
 */
using System;
using Modbus.Device;
using System.Linq;
using Modbus.Message;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.InteropServices;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Сервис, котроый может привести к месту время устройств
    /// </summary>
    public sealed class ClockSync
    {
        /// <summary>
        /// Shared instance returned by Current, so callers that go through Current share one
        /// per-device sync table.
        /// </summary>
        static readonly ClockSync current = new ClockSync();

        const string TIMECOMMANDSTART = "TIME";
        const string TIMECOMMAND = "TIME ?;";
        /// <summary>
        /// Matches a reply shaped like "TIME yyyyMMdd HHmmss" and captures the date digits and the
        /// time digits. FindTime slices these groups at fixed positions, so too few digits make it
        /// fail.
        /// </summary>
        const string TIMEREGEX = @"^TIME (\d+) (\d+)";
        /// <summary>
        /// Holds the last sync attempt per device id. It is written before the device is queried
        /// and again after a finished pass. ConcurrentDictionary lets several polling threads call
        /// Sync at once.
        /// </summary>
        readonly ConcurrentDictionary<string, DateTime> _syncTime = new ConcurrentDictionary<string, DateTime>();
        TimeSpan _minDifference = TimeSpan.FromSeconds(10);
        TimeSpan _syncInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Win32 SetSystemTime takes UTC, which is why SyncSystemTime converts the device time
        /// before calling SetSysTime.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetSystemTime(ref SYSTEMTIME st);

        public ClockSync()
        {

        }

        public static ClockSync Current { get { return current; } }

        /// <summary>
        /// Check datetimes and remove it if it too long
        /// </summary>
        private void CheckIncorrect()
        {
            try
            {
                // An entry is stale once it is older than twice the sync interval. With the
                // default one minute, anything older than 120 seconds is dropped, and the device
                // is then treated as never synced.
                var incorrect = _syncTime.Where(p => (DateTime.Now - p.Value).TotalSeconds > 2 * _syncInterval.TotalSeconds).ToArray();
                foreach (var i in incorrect)
                {
                    DateTime dt = DateTime.MinValue;
                    _syncTime.TryRemove(i.Key, out dt);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Numeric ids are turned into their decimal string, so they share the _syncTime key of a
        /// string call with the same digits.
        /// </summary>
        public void Sync(ModbusMaster master, byte address, string deviceType, long deviceId, double deviceoffset, bool useRegisters)
        {
            Sync(master, address, deviceType, deviceId.ToString(), deviceoffset, useRegisters);
        }

        public void SyncSystemTime(ModbusMaster master, byte address, string deviceType, bool utc)
        {
            try
            {
                // Captured before the device round trip, so the time spent reading counts as drift
                // in the comparison.
                DateTime now = DateTime.UtcNow;
                var dt = GetDateTime(address, deviceType, master);
                if (dt != null)
                {
                    // Rejects years outside 2014..2500. This also filters out the 2000-01-01
                    // placeholder that FindTime returns for an unparsable TIME reply.
                    if (!IsCorrectTime(dt.Value)) return;

                    var teq = dt.Value;
                    // The utc flag says how the device keeps its clock: as UTC the value is used
                    // unchanged, otherwise it is read as server local time and converted to UTC.
                    if (utc)
                        teq = new DateTime(teq.Ticks, DateTimeKind.Utc);
                    else
                        teq = new DateTime(teq.Ticks, DateTimeKind.Local).ToUniversalTime();


                    // Example: device 12:00:25 UTC against server 12:00:10 gives 15 seconds, above
                    // the fixed 10-second threshold, so the system clock is set. An 8-second gap
                    // leaves it alone.
                    if (Math.Abs((now - teq).TotalSeconds) > 10)
                    {
                        SetSysTime(teq);
                    }
                }
            }
            catch { }
        }

        private static bool IsCorrectTime(DateTime time)
        {
            if (time.Year < 2014 || time.Year > 2500)
            {
                return false;
            }
            return true;
        }

        private void SetSysTime(DateTime time)
        {
            // Only the date and the time down to whole seconds are copied; the struct's other
            // fields keep their default values.
            SYSTEMTIME nst = new SYSTEMTIME()
            {
                wYear = (short)time.Year,
                wMonth = (short)time.Month,
                wDay = (short)time.Day,
                wHour = (short)time.Hour,
                wMinute = (short)time.Minute,
                wSecond = (short)time.Second
            };
            SetSystemTime(ref nst);
        }

        public void Sync(ModbusMaster master, byte address, string deviceType, string deviceId, double deviceoffset, bool useRegisters)
        {
            try
            {
                // Stale entries are pruned first, so a device that has not been polled for two
                // intervals is queried right away.
                CheckIncorrect();
                DateTime lastsync = DateTime.Now;
                // Skips the device when its last attempt is younger than SyncInterval. Because of
                // Math.Abs, it also skips when a stored time lies in the future by less than the
                // interval.
                if (_syncTime.TryGetValue(deviceId, out lastsync))
                {
                    if (Math.Abs((DateTime.Now - lastsync).TotalSeconds) < _syncInterval.TotalSeconds) return;
                }
                else
                {
                    // The attempt is recorded before the query. If the read throws, the catch
                    // skips the final update, so the device is still not retried until the
                    // interval passes.
                    _syncTime.TryAdd(deviceId, DateTime.Now);
                }

                // Converts the server time to the device's own clock using its offset, so both
                // sides of the comparison are in device time.
                var dt = Extension.ToDeviceTime(DateTime.Now, deviceoffset);

                var dtnow = GetDateTime(address, deviceType, master);
                if (dtnow != null)
                {
                    // Example with the default 10 seconds: expected 12:00:00 and device 12:00:15
                    // differ by 15 seconds, so the clock is written. A 9-second gap is tolerated.
                    if (Math.Abs((dt - dtnow.Value).TotalSeconds) > _minDifference.TotalSeconds)
                    {

                        if (useRegisters)
                        {
                            // The register path has no seconds field, so the device gets only the
                            // hour and minute.
                            SetDateTimeRegisters(address, Extension.ToDeviceTime(DateTime.Now, deviceoffset), deviceType, master);
                        }
                        else
                        {
                            SetDateTime(address, Extension.ToDeviceTime(DateTime.Now, deviceoffset), deviceType, master);
                        }

                        if (ServerVariables.Factory.CheckIncorrectDates)
                        {
                            // Runs synchronously and can hold this thread for up to six 30-second
                            // waits inside CheckIncorrectDates.
                            CheckIncorrectDates(master, address, Extension.ToDeviceTime(DateTime.Now, deviceoffset));
                        }
                    }
                }
                // Stamped after the full pass, so the attempt counts even when the device did not
                // return a time.
                _syncTime[deviceId] = DateTime.Now;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Минимальная разница между временем, до которой разницей можно пренебречь (в разнице и прибыль, и убыток)
        /// </summary>
        public TimeSpan MinDifference
        {
            get { return _minDifference; }
            set { _minDifference = value; }
        }

        /// <summary>
        /// Интервал синхронизации
        /// </summary>
        public TimeSpan SyncInterval
        {
            get { return _syncInterval; }
            set { _syncInterval = value; }
        }

        /// <summary>
        /// Get DateTime from device
        /// </summary>
        /// <param name="DeviceAddr"></param>
        /// <param name="type"></param>
        /// <param name="master"></param>
        /// <returns></returns>
        public static DateTime? GetDateTime(Byte DeviceAddr, string type, ModbusMaster master)
        {
            // The device answers the "TIME ?;" query with its time as text. A null reply or a null
            // data array throws, and Sync and SyncSystemTime swallow that.
            UserStrFunctionData res = master.UserStrFunctionCode(DeviceAddr, Encoding.ASCII.GetBytes(TIMECOMMAND));
            return FindTime(Encoding.ASCII.GetString(res.CustomDataArray.ToArray()));
        }

        public static DateTime? FindTime(string t)
        {
            try
            {
                // Returns null when the text does not match. A match with too few digits makes
                // Substring throw and ends in the catch.
                Match m = Regex.Match(t, TIMEREGEX);
                if (m.Success && m.Groups.Count > 2)
                {
                    string d = m.Groups[1].Value;
                    string time = m.Groups[2].Value;
                    return new DateTime(int.Parse(d.Substring(0, 4)), int.Parse(d.Substring(4, 2)), int.Parse(d.Substring(6, 2)), int.Parse(time.Substring(0, 2)), int.Parse(time.Substring(2, 2)), int.Parse(time.Substring(4, 2)));
                }
                else
                    return null;
            }
            catch
            {
                if (!string.IsNullOrEmpty(t) && t.StartsWith(TIMECOMMANDSTART)) //если хоть в таком формате пришло, значит, связь есть (то есть это не ошибка в ответ на КТ без доп. циферок, которая есть в т.ч. и на старых)
                {
                    // Fixed placeholder showing that the link works. IsCorrectTime rejects it,
                    // while in Sync it is far from any current time and so forces a write.
                    return new DateTime(2000, 1, 1);
                }
                return null;
            }
        }

        /// <summary>
        /// set date and time in registers
        /// </summary>
        /// <param name="DeviceAddr"></param>
        /// <param name="time"></param>
        private void SetDateTimeRegisters(Byte DeviceAddr, DateTime time, string type, ModbusMaster master)
        {
            // Writes five consecutive registers starting at register 5: month, day, year minus
            // 2000, hour and minute. Seconds are not written.
            master.WriteMultipleRegisters(DeviceAddr, 5, new ushort[] { (ushort)time.Month, (ushort)time.Day, (ushort)(time.Year - 2000), (ushort)time.Hour, (ushort)time.Minute });
        }

        /// <summary>
        /// Success means only that the device sent back a non-empty payload; the content is not
        /// checked.
        /// </summary>
        private bool SendCommand(ModbusMaster master, Byte DeviceAddr, string command)
        {
            try
            {
                UserStrFunctionData res = master.UserStrFunctionCode(DeviceAddr, Encoding.ASCII.GetBytes(command));
                if (res != null && res.CustomDataArray != null)
                {
                    if (res.CustomDataArray.Length > 0) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static string ClearDatasetsAfterCommand(DateTime time)
        {
            // Builds "CLEARFILESONDATE yyyyMMdd HHmmss;" on a 24-hour clock, the same digit layout
            // as the TIME command.
            return $"CLEARFILESONDATE {time.ToString("yyyyMMdd HHmmss")};";
        }


        public void CheckIncorrectDates(ModbusMaster master, Byte DeviceAddr)
        {
            // Uses server local time, whereas the Sync path passes device time.
            CheckIncorrectDates(master, DeviceAddr, DateTime.Now);
        }

        private void CheckIncorrectDates(ModbusMaster master, Byte DeviceAddr, DateTime now)
        {
            try
            {
                ServerLog.Instance.Write("Removing incorrect ('future') datasets", ServerLogType.Time, ServerLogGroup.Message);
                // The cut-off is five minutes after the given time.
                var cmd = ClearDatasetsAfterCommand(now.Add(TimeSpan.FromMinutes(5)));

                // Makes at most six attempts. Each failed attempt waits 30 seconds, so the call
                // can block for about three minutes.
                for (int i = 0; i < 6; i++)
                {
                    if (SendCommand(master, DeviceAddr, cmd)) break;
                    Thread.Sleep(30000); //Если два файла попали за вечер, нельзя кидать новую команду чаще, чем раз в 30 сек, поэтому потом попробуем ещё раз
                }
            }
            catch (Exception )
            {
            }
        }


        /// <summary>
        /// Set date and time
        /// </summary>
        /// <param name="DeviceAddr"></param>
        /// <param name="time"></param>
        /// <param name="type"></param>
        /// <param name="master"></param>
        public static void SetDateTime(Byte DeviceAddr, DateTime time, string type, ModbusMaster master)
        {
            // Zero-pads every field except the year, e.g. 9:05:03 on the 7th of March is sent as
            // "TIME yyyy0307 090503;".
            string cmd = $"TIME {time.Year}{time.Month.ToString("D2")}{time.Day.ToString("D2")} {time.Hour.ToString("D2")}{time.Minute.ToString("D2")}{time.Second.ToString("D2")};";
            master.UserStrFunctionCode(DeviceAddr, Encoding.ASCII.GetBytes(cmd));
        }
    }
}
