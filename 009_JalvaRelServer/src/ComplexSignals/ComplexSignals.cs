/*
 * Wraps one signal sample (value, state, timestamp, device and tag address) and offers helper
 * methods that derive further figures from it, such as bits of the value, least-squares growth
 * rates, rolling averages and changes over time. The history-based helpers read the database
 * through SqlCommands for a window that ends at Time and is identified by Device and Address.
 * ModbusWrite and F71 find the device through ComplexSignalProcessor.Context, wait while it is
 * marked busy, and then talk to it directly. Most helpers turn failures into a neutral result such
 * as 0, NaN, null or false rather than throwing. Log messages accumulate per instance in a lazily
 * created list of Logmessage entries, and MTDescriptionAttribute attaches a description, an input
 * summary and parameter names to methods.
 */
using JalvaRel.Server.DB;
using JalvaRel.Server.Diagnostic;
using JalvaRel.Server.Location;
using JalvaRel.Data;
using Modbus.Device;
using netExtensionLib.Asqr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace JalvaRel.Server.ComplexSignals
{
    /// <summary>
    /// Filter values and perform math operations
    /// </summary>
    public class ComplexValue : ISignalValue
    {
        /// <summary>
        /// Defaults to the moment of construction, so a ComplexValue created without an explicit
        /// Time is stamped with that moment; history windows and log entries are anchored to this
        /// value rather than to the current clock.
        /// </summary>
        private System.DateTime _time = DateTime.Now;
        /// <summary>
        /// Stays DateTime.MinValue until a caller assigns ChangeTime; nothing in this class sets
        /// it.
        /// </summary>
        private DateTime _changeTime = DateTime.MinValue;

        /// <summary>
        /// Created by the first LogMessage call, so it is null on a fresh instance until something
        /// is logged.
        /// </summary>
        private List<Logmessage> _logmessages;

        public uint SignalId
        {
            get;
            set;
        }

        public double Value
        {
            get;
            set;
        }

        public int State
        {
            get;
            set;
        }

        public DateTime Time
        {
            get { return _time; }
            set { _time = value; }
        }

        /// <summary>
        /// Gives code in the same assembly direct access to the accumulated messages; the list is
        /// null if nothing was logged yet.
        /// </summary>
        internal List<Logmessage> Logmessages
        {
            get { return _logmessages; }
            set { _logmessages = value; }
        }

        /// <summary>
        /// Adds message to system log.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="state">State: 0, 1, 2.</param>
        [MTDescription("Adds a message to a system log", "message; caller; state (0,1,2)", "message", "caller", "state")]
        public void LogMessage(string message, string caller, int state)
        {
            try
            {
                // Creating the list on demand means instances that never log never allocate one.
                if (_logmessages == null)
                {
                    _logmessages = new List<Logmessage>();
                }

                // Each entry carries this value's Time, not the wall clock, so messages line up
                // with the sample that produced them; any exception here is swallowed and the
                // message is dropped.
                _logmessages.Add(new Logmessage(message, caller, state, Time));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds message to system log. Caller is null
        /// </summary>
        /// <param name="state">State 0, 1, 2.</param>
        /// <param name="message">Message.</param>
        public void LogMessage(string message, int state)
        {
            // Forwards with a null caller; all three overloads end up adding to the same list.
            LogMessage(message, null, state);
        }

        /// <summary>
        /// Adds message to system log. Caller and message is null
        /// </summary>
        /// <param name="state">State 0, 1, 2.</param>
        public void LogMessage(int state)
        {
            LogMessage(null, null, state);
        }

        public DateTime ChangeTime
        {
            get { return _changeTime; }
            set { _changeTime = value; }
        }

        /// <summary>
        /// Returns system information (battery charge, status)
        /// </summary>
        /// <returns>--</returns>
        [MTDescription("Return system information (battery charge, status)", "<void>")]
        public SystemInformation GetSystemInformation()
        {
            // Delegates to SystemEnviroment and returns its result; no instance data is used.
            return SystemEnviroment.GetSystemInformation();
        }

        /// <summary>
        /// Gets sub device ID.
        /// </summary>
        public int Device
        {
            // Matched against each device's UniqueId by the Modbus and local-tag methods, and
            // passed as the device number to the database queries.
            get;
            set;
        }

        /// <summary>
        /// Gets address of tag.
        /// </summary>
        public int Address
        {
            // Combined with Device to select the stored history read by the growth, average and
            // change methods.
            get;
            set;
        }

        /// <summary>
        /// Write Modbus Register
        /// </summary>
        /// <param name="address">Register address</param>
        /// <param name="value">Register value</param>
        /// <returns>True on success</returns>
        [MTDescription("Write modbus register", "register address,value", "address", "value")]
        public bool ModbusWrite(ushort address, ushort value)
        {
            try
            {
                // Without a processor context there is no device list or busy map to consult, so
                // the write is refused.
                if (ComplexSignalProcessor.Context == null)
                {
                    return false;
                }

                // The device record is the first one whose UniqueId equals Device; its Id keys the
                // busy map and its Address is the slave address used for the write.
                var d = ComplexSignalProcessor.Context?.GetDevices(device => device.UniqueId == Device).FirstOrDefault();
                if (d == null)
                {
                    return false;
                }

                // Checks the busy map up to three times and sleeps one second only when the device
                // is marked busy, so the wait is at most about three seconds and zero when the
                // device is free.
                for (int i = 0; i < 3; i++)
                {
                    if (ComplexSignalProcessor.Context.Busy.ContainsKey(d.Id))
                    {
                        Thread.Sleep(1000);
                    }
                }

                // A device still busy after the wait causes the write to be abandoned rather than
                // run alongside the ongoing exchange.
                if (ComplexSignalProcessor.Context.Busy.ContainsKey(d.Id))
                {
                    return false;
                }

                // The master is disposed when the block ends; any exception from creating it or
                // from the write falls through to the catch and yields false.
                using (ModbusMaster mm = ComplexReader.CreateMorbusMaster(d, false))
                {
                    mm.WriteSingleRegister(d.Address, address, value);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 if a bit not set; 1 if bit is set
        /// </summary>
        /// <param name="bitNum">Bit index</param>
        /// <returns></returns>
        [MTDescription("Return specific bit of value", "bitNum", "bitNum")]
        public double Bit(int bitNum)
        {
            try
            {
                // Value is cast to int, dropping the fraction: for Value 5.9 the int is 5 (binary
                // 101), so Bit(0) is 1 and Bit(1) is 0.
                return GetBit((int)this.Value, bitNum);
            }
            catch
            {
                return double.NaN;
            }
        }

        private static int GetBit(int b, int bitNumber)
        {
            // C# masks an int shift count to its low five bits, so bitNumber 32 tests the same bit
            // as 0, and bitNumber 31 tests the sign bit.
            return ((b & (1 << bitNumber)) != 0) ? 1 : 0;
        }

        /// <summary>
        /// Sends Modbus F71 command
        /// </summary>
        /// <param name="command">Command</param>
        /// <returns>Response text or null</returns>
        [MTDescription("Sending Modbus F71 command", "command", "command")]
        public string F71(string command)
        {
            try
            {
                // Uses the same guards as ModbusWrite: no context, no matching device, or a device
                // still busy after about three seconds of polling returns null.
                if (ComplexSignalProcessor.Context == null)
                {
                    return null;
                }

                var d = ComplexSignalProcessor.Context?.GetDevices(device => device.UniqueId == Device).FirstOrDefault();
                if (d == null)
                {
                    return null;
                }

                for (int i = 0; i < 3; i++)
                {
                    if (ComplexSignalProcessor.Context.Busy.ContainsKey(d.Id))
                    {
                        Thread.Sleep(1000);
                    }
                }

                if (ComplexSignalProcessor.Context.Busy.ContainsKey(d.Id))
                {
                    return null;
                }

                using (ModbusMaster mm = ComplexReader.CreateMorbusMaster(d, false))
                {
                    // The command text is sent as ASCII bytes and the reply's custom data is
                    // decoded back as ASCII; a missing or empty reply yields null.
                    var resp = mm.UserStrFunctionCode(d.Address, Encoding.ASCII.GetBytes(command));
                    if (resp?.CustomDataArray != null && resp.CustomDataArray.Length > 0)
                    {
                        return Encoding.ASCII.GetString(resp.CustomDataArray);
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes value of local tag
        /// </summary>
        /// <param name="address">Tag address</param>
        /// <param name="value">Value. Timestamp is calculated object current time (object mnemoscheme)</param>
        [MTDescription("Writes value of local tag to database", "tag address,value", "address", "value")]
        public void SetLocalTag(int address, double value)
        {
            try
            {
                // Does nothing, without any signal to the caller, when the context, the device or
                // the signal id is missing, or when the insert throws.
                if (ComplexSignalProcessor.Context == null)
                {
                    return;
                }

                var deviceInf = ComplexSignalProcessor.Context?.GetDevices(device => device.UniqueId == Device).FirstOrDefault();
                if (deviceInf == null)
                {
                    return;
                }

                // The signal id is resolved from this value's Device and the given address, not
                // from Address.
                uint? signalId = SqlCommands.ResolveSignalId(Device, address);
                if (!signalId.HasValue)
                {
                    return;
                }

                // The measurement is stamped with this value's Time, so the write belongs to the
                // same moment as the sample being processed; the device's Id is passed as the last
                // argument.
                SqlCommands.AddMeasure(signalId.Value, value, -1, Time, true, false, 0, deviceInf.Id);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns value of local tag
        /// </summary>
        /// <param name="address">Tag address</param>
        /// <returns>Value with timestamp</returns>
        [MTDescription("Returns value of local tag", "tag address", "address")]
        public ComplexValue GetLocalTag(int address)
        {
            try
            {
                // The context check gates the read even though the query goes through SqlCommands;
                // the query's error text is discarded, so a failed lookup and a missing value both
                // come back as null.
                if (ComplexSignalProcessor.Context == null)
                {
                    return null;
                }

                string error;
                return SqlCommands.GetLastValue(Device, address, out error);

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns value from external variable storage
        /// </summary>
        /// <param name="sensor"></param>
        /// <param name="channel"></param>
        /// <returns>Value with timestamp</returns>
        [MTDescription("Returns value and time from external variable storage", "sensor, channel", "sensor", "channel")]
        public ComplexValue QueryExternalVariable(string sensor, string channel)
        {
            // This method has no try block, so an exception from the query reaches the caller.
            float value;
            DateTime time;
            if (SqlCommands.QueryExternalVariable(sensor, channel, out value, out time))
            {
                // The float result is widened to double; the returned instance carries only Value
                // and Time, with Device and Address left at zero.
                return new ComplexValue() { Value = value, Time = time };
            }

            return null;
        }

        /// <summary>
        /// Returns value from custom variable history storage
        /// </summary>
        /// <param name="subsystemId"></param>
        /// <param name="channel"></param>
        /// <param name="key"></param>
        /// <returns>Value with timestamp</returns>
        [MTDescription("Returns value and time from custom variable storage", "subsystemId, channel, key, timeToMinAdd,timeFromMinSub", "subsystemId", "channel", "key")]
        public ISignalValue QueryCustomVariable(uint subsystemId, uint channel, string key, int timeToMinAdd = 1, int timeFromMinSub = 5)
        {
            // The window ends timeToMinAdd minutes after Time and starts timeFromMinSub minutes
            // before that end: with the defaults and Time 12:00 it runs from 11:56 to 12:01.
            DateTime timeTo = Time.AddMinutes(timeToMinAdd);
            DateTime timeFrom = timeTo.Subtract(TimeSpan.FromMinutes(timeFromMinSub));
            var items = SqlCommands.GetCustomVariableHistory(subsystemId, (uint)Device, channel, key, timeFrom, timeTo, 1, false);
            // Only the first returned item is used; a null result or an empty sequence both give
            // null.
            if (items == null)
            {
                return null;
            }
            return items.FirstOrDefault();
        }

        /// <summary>
        /// Returns value from external variable storage
        /// </summary>
        /// <param name="sensor"></param>
        /// <param name="channel"></param>
        /// <returns>value</returns>
        [MTDescription("Returns value from external variable storage", "sensor, channel", "sensor", "channel")]
        public double QueryExternalVariableValue(string sensor, string channel)
        {
            float value;
            DateTime time;
            // Does the same lookup as QueryExternalVariable but returns only the number, with NaN
            // for a failed query so callers can test it with double.IsNaN.
            if (SqlCommands.QueryExternalVariable(sensor, channel, out value, out time))
            {
                return value;
            }

            return double.NaN;
        }

        /// <summary>
        /// Gets alarm factor of ancestor object
        /// </summary>
        /// <returns>factor</returns>
        [MTDescription("Returns alarm factor of device ancestor object", "<void>")]
        public double GetAlarmFactor()
        {
            // There is no try block here, so an exception from the lookup propagates to the
            // caller.
            return SqlCommands.GetAlarmFactorByDevice(Device);
        }

        /// <summary>
        /// Minutes, passed from last value change
        /// </summary>
        /// <returns>Minutes from last value change; or 0</returns>
        [MTDescription("Returns minutes from last value change", "<void>")]
        public double MinutesFromLastChange()
        {
            // Only the timestamp of the stored last value matters; the in-memory Value is not
            // compared.
            return MinutesFromLastDB();
        }

        public double MinutesFromLastDB()
        {
            try
            {
                string error;
                // Reads the last stored value for this value's Device and Address.
                ComplexValue prevVal = SqlCommands.GetLastValue(Device, Address, out error);
                if (prevVal != null)
                {
                    // Elapsed time is measured against the wall clock, not against Time: a value
                    // stored at 10:00 and read at 10:45 gives 45.
                    TimeSpan ts = DateTime.Now - prevVal.Time;
                    return ts.TotalMinutes;
                }

                // No stored value, or any failure, yields 0, which cannot be told apart from a
                // value stored just now.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets values history (database)
        /// </summary>
        /// <returns>values</returns>
        public IEnumerable<ComplexValue> GetHistory(double days)
        {
            try
            {
                // The window runs from Time minus days up to Time; each history row is copied into
                // a new ComplexValue that keeps this value's Device and Address, so further
                // helpers can be called on it.
                ushort address = (ushort)this.Address;
                int device = (int)this.Device;
                return SqlCommands.GetHistoryConverted(address, (uint)device, this.Time.Subtract(TimeSpan.FromDays(days)), this.Time).Select(h => new ComplexValue() { Time = h.Time, Value = h.Value, State = h.State, Device = Device, Address = Address });
            }
            catch
            {
                return new ComplexValue[0];
            }
        }

        /// <summary>
        /// Returns PD Expert rule code
        /// </summary>
        /// <param name="channel">Channel</param>
        /// <returns>Code or 0</returns>
        [MTDescription("Returns PD Expert rule code;", "channel", "check=true", "int defectCandidate=ushort.MaxValue")]
        public double GetPDExpertCode(int channel, bool check = true, int defectCandidate = ushort.MaxValue)
        {
            try
            {
                // With check set, a channel whose maximum diagnostic state is 0 returns 0 without
                // querying a code; a NaN state from a failed lookup is not equal to 0, so the
                // query still runs.
                if (check && GetMaxDiagnosticState(channel) == 0)
                {
                    return 0;
                }

                int code = SqlCommands.GetPDExpertCode((uint)Device, channel);

                // Codes above 0x3FFFFFFF are replaced by defectCandidate, which is ushort.MaxValue
                // by default; codes at or below it, including negative ones, pass through
                // unchanged.
                if (code > 0b0011_1111_1111_1111_1111_1111_1111_1111)
                {
                    code = defectCandidate;
                }

                return code;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Returns device status
        /// </summary>
        /// <returns>"0": OK, "1": Has errors, "2": Not connected, "-1":  execution error</returns>
        [MTDescription("Returns device status (\"0\": OK, \"1\": Has errors, \"2\": Not connected, \"-1\":  execution error)", "")]
        public int GetDeviceCondition()
        {
            try
            {
                // Any exception maps to -1, the execution-error code given in the description.
                return SqlCommands.GetDeviceCondition((uint)Device);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Gets maximum diagnostic state by device 
        /// </summary>
        /// <param name="channels"></param>
        /// <returns>Max diagnostic state</returns>
        [MTDescription("Returns max diagnostic state;", "channels (params int[] channels)")]
        public double GetMaxDiagnosticState(params int[] channels)
        {
            try
            {
                // The params array is passed as given, so a call with no channels sends an empty
                // array to the query.
                return SqlCommands.GetMaxDiagState((uint)Device, channels);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Gets grow rate in percent per month (Ordinary Least Squares)
        /// </summary>
        /// <param name="days"></param>
        /// <returns>result can't be positive</returns>
        [MTDescription("Returns grow rate in percents per month (Ordinary Least Squares); result can't be positive", "days: number of days; minDays: minimum value of days to start calculate", "days", "minDays")]
        public double GrowRateMonthNegative(double days, double minDays)
        {
            try
            {
                // HasDaysInRange decides whether the window holds enough history (minDays); if
                // not, the rate is 0 and no fit is attempted.
                if (!SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays))
                {
                    return 0.0;
                }

                // Passing positive as false clamps any growth to 0, so only a falling trend gives
                // a non-zero, negative result.
                return GetMonthGrowSpeed(SqlCommands.GetHistoryConverted((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time), false);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets grow rate in percent per year (Ordinary Least Squares)
        /// </summary>
        /// <param name="days"></param>
        /// <returns>result can't be positive</returns>
        [MTDescription("Returns grow rate in percents per year (Ordinary Least Squares); result can't be positive", "days: number of days; minDays: minimum value of days to start calculate", "days", "minDays")]
        public double GrowRateYearNegative(double days, double minDays)
        {
            try
            {
                if (!SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays))
                {
                    return 0.0;
                }

                // Works like the monthly variant but projects one year ahead of the last sample;
                // rising trends are clamped to 0.
                return GetYearGrowSpeed(SqlCommands.GetHistoryConverted((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time), false);
            }
            catch
            {
                return 0;
            }
        }

        [MTDescription("Returns grow rate in percents per month (Averaged values)", "days: number of days; minDays: minimum value of days to start calculate;dBScale (0 or 1)", "days", "minDays")]
        public double GrowRateMonthAvg(double days, double minDays, uint dBScale = 0)
        {
            try
            {
                if (!SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays))
                {
                    return 0.0;
                }

                // Fetches the same window as the least-squares variants, but feeds it point by
                // point into TrendCalculator instead of fitting a curve.
                var resy = SqlCommands.GetHistoryConverted((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time);

                double Av = 0;
                double x = 0;
                double y = 0;
                double xy = 0;
                double xx = 0;
                double yy = 0;
                double Sx = 0;
                double Sy = 0;
                double Sxy = 0;
                double Sxx = 0;
                double Syy = 0;
                double alpha = 0;
                double beta = 0;
                double r = 0;

                // TrnSz is a fixed input, and TrnCnt and TrnStress are running counters passed by
                // reference to the calculator; all of them start fresh on every call.
                double TrnSz = 0.0001;
                uint TrnCnt = 0;
                uint TrnStress = 0;

                if (resy == null || resy.Count == 0)
                {
                    return 0.0;
                }

                double xp;
                double yp;
                for (int i = 0; i < resy.Count; i++)
                {
                    // x is measured in days since the first sample, so the first point is always
                    // at 0 and later points fall at fractional days.
                    xp = (resy[i].Time - resy[0].Time).TotalDays;
                    yp = resy[i].Value;

                    // All accumulators are passed by reference and updated in place; afterwards x
                    // and y are set to the current point, so the next call sees it as the previous
                    // one.
                    TrendCalculator.AvgTrendCalc(ref Av, ref xp, ref yp, ref x, ref y, ref xy, ref xx, ref yy, ref Sx, ref Sy, ref Sxy, ref Sxx, ref Syy, ref alpha, ref beta, ref r, ref TrnCnt, ref TrnStress, dBScale, TrnSz);
                    x = xp;
                    y = yp;
                }
                // Only Syy is read from the accumulators: below 1 the result is 0, otherwise its
                // excess over 1 in percent, so an Syy of 1.05 gives 5.
                return (Syy < 1) ? 0 : (Syy - 1) * 100;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets grow rate in percent per month (Ordinary Least Squares)
        /// </summary>
        /// <param name="days"></param>
        /// <returns>rate</returns>
        [MTDescription("Returns grow rate in percents per month (Ordinary Least Squares)", "days: number of days; minDays: minimum value of days to start calculate", "days", "minDays")]
        public double GrowRateMonth(double days, double minDays)
        {
            try
            {
                if (!SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays))
                {
                    return 0.0;
                }

                // The default positive flag clamps falling trends to 0, so this returns growth
                // only.
                return GetMonthGrowSpeed(SqlCommands.GetHistoryConverted((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time));

            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets grow rate in percent per year (Ordinary Least Squares)
        /// </summary>
        /// <param name="days"></param>
        /// <returns>rate</returns>
        [MTDescription("Returns grow rate in percents per year (Ordinary Least Squares)", "days: number of days; minDays: minimum value of days to start calculate", "days", "minDays")]
        public double GrowRateYear(double days, double minDays)
        {
            try
            {

                if (!SqlCommands.HasDaysInRange((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time, minDays))
                {
                    return 0.0;
                }

                // The fitted curve is extrapolated 365 days past the last sample; falling trends
                // are clamped to 0.
                return GetYearGrowSpeed(SqlCommands.GetHistoryConverted((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time));
            }
            catch
            {
                return 0;
            }
        }

        private static double GetMonthGrowSpeed(IEnumerable<HistoryItem> history, bool positive = true)
        {
            try
            {
                // The curve is fitted to the series returned by GetByHourHistory, while the anchor
                // time comes from the last item of the raw history.
                var sh = TrendRpeProcessor.GetByHourHistory(history);

                if (sh.Count > 1)
                {
                    var h = history.LastOrDefault();
                    if (h != null)
                    {
                        // skip stays true only while every value so far is within 1e-8 of zero,
                        // and the first larger value turns it false for good; a true result means
                        // the whole series is effectively zero, which would make the ratio below
                        // meaningless.
                        bool skip = true;
                        double[,] res = new double[2, sh.Count];
                        for (int i = 0; i < sh.Count; i++)
                        {
                            // Times are fitted as raw ticks, so the curve's x axis is in
                            // 100-nanosecond units.
                            res[0, i] = sh[i].Time.Ticks;
                            res[1, i] = sh[i].Value;
                            if (skip)
                            {
                                skip = Math.Abs(sh[i].Value) < 1e-8;
                            }
                        }

                        if (skip)
                        {
                            return 0;
                        }

                        // ASqr is built from the time/value pairs, and Fi evaluates the fitted
                        // curve at a given tick count.
                        ASqr coef = new ASqr(res, sh.Count);
                        // Compares the fitted value 30 days before the last sample with the fitted
                        // value at it: v1 = 50 and v2 = 55 give (55 / 50 - 1) * 100 = 10 percent.
                        var k1 = h.Time.Subtract(TimeSpan.FromDays(30));
                        double v1 = coef.Fi(k1.Ticks);
                        double v2 = coef.Fi(h.Time.Ticks);
                        if (!Double.IsNaN(v1) && !Double.IsInfinity(v1))
                        {
                            double rp = (((v2) / v1) - 1) * 100;
                            // A v1 of zero makes the ratio infinite or NaN, which is reported as
                            // 0.
                            if (Double.IsNaN(rp) || Double.IsInfinity(rp))
                            {
                                rp = 0;
                            }

                            // With positive set only growth is kept and a negative rate becomes 0;
                            // otherwise only decline is kept and a positive rate becomes 0.
                            if (positive)
                            {
                                if (rp < 0)
                                {
                                    rp = 0;
                                }
                            }
                            else
                            {
                                if (rp > 0)
                                {
                                    rp = 0;
                                }
                            }

                            return rp;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }

                // Fewer than two points in the series, or an empty raw history, gives 0.
                return 0;

            }
            catch
            {
                return 0;
            }
        }

        private static double GetYearGrowSpeed(IEnumerable<HistoryItem> history, bool positive = true)
        {
            try
            {
                var sh = TrendRpeProcessor.GetByHourHistory(history);
                if (sh.Count > 1)
                {
                    var h = history.LastOrDefault();
                    if (h != null)
                    {
                        bool skip = true;
                        double[,] res = new double[2, sh.Count];
                        for (int i = 0; i < sh.Count; i++)
                        {
                            res[0, i] = sh[i].Time.Ticks;
                            res[1, i] = sh[i].Value;
                            if (skip)
                            {
                                skip = Math.Abs(sh[i].Value) < 1e-8;
                            }
                        }

                        if (skip)
                        {
                            return 0;
                        }

                        ASqr coef = new ASqr(res, sh.Count);
                        // Unlike the monthly version, the reference point is the last sample
                        // itself and the comparison point lies 365 days after it: v1 = 100 and v2
                        // = 120 give 20 percent.
                        double v1 = coef.Fi(h.Time.Ticks);
                        double v2 = coef.Fi(h.Time.AddDays(365).Ticks);
                        if (!Double.IsNaN(v1) && !Double.IsInfinity(v1))
                        {
                            double rp = ((v2 / v1) - 1) * 100;
                            if (Double.IsNaN(rp) || Double.IsInfinity(rp))
                            {
                                rp = 0;
                            }

                            if (positive)
                            {
                                if (rp < 0)
                                {
                                    rp = 0;
                                }
                            }
                            else
                            {
                                if (rp > 0)
                                {
                                    rp = 0;
                                }
                            }

                            return rp;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }

                return 0;

            }
            catch
            {
                return 0;
            }
        }

        [MTDescription("Returns averaged value (Rolling Average)", "hours: number of hours", "hours")]
        public double RollingAverage(double hours, double? maxAbsSigma=null)
        {
            try
            {
                // Hours are converted to days for GetHistory, so 12 hours becomes a 0.5-day window
                // ending at Time; the array is built once because the average enumerates the
                // values three times.
                var mv = this.GetHistory(TimeSpan.FromHours(hours).TotalDays).ToArray();
                // Fewer than three samples give NaN instead of an average.
                if (mv.Length < 3)
                {
                    return double.NaN;
                }

                return ThreeSigmaAverage(mv, v => v.Value, maxAbsSigma);
            }
            catch
            {
                return double.NaN;
            }
        }

        private static double ThreeSigmaAverage<T>(IEnumerable<T> values, Func<T, double> selector, double? maxAbsSigma=null)
        {
            double ave, sigma;

            // sigma is the population standard deviation: the mean of the squared deviations, not
            // divided by n - 1.
            ave = values.Average(selector);
            sigma = Math.Sqrt(values.Select(selector).Select(v => Math.Pow(v - ave, 2)).Average());

            // maxAbsSigma caps the spread before the band is built. Values 10, 11, 12 and 100 give
            // a mean of 33.25 and a sigma of about 38.5; with a cap of 10 the band runs from 3.25
            // to 63.25, so 100 is dropped and the result is 11.
            if (maxAbsSigma != null && Math.Abs(sigma) > maxAbsSigma.Value)
            {
                sigma = maxAbsSigma.Value;
            }

            double dis = sigma * 3;
            double lim1, lim2;
            lim1 = ave - dis;
            lim2 = ave + dis;

            double sum;

            sum = 0;
            int n = 0;
            foreach (var value in values.Select(selector))
            {
                // Values lying exactly on a limit are kept.
                if (value >= lim1 && value <= lim2)
                {
                    sum += value;
                    n++;
                }
            }

            // With a small cap every value can fall outside the band, and then the result is NaN.
            if (n == 0)
            {
                return double.NaN;
            }
            else
            {
                return sum / n;
            }
        }

        /// <summary>
        /// Get change of value by specific time period
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        [MTDescription("Returns absolute vale change (Ordinary Least Squares)", "days: number of days", "days")]
        public double AbsChange(double days)
        {
            try
            {
                // The fitted value from days before the last sample is subtracted from the current
                // Value: a Value of 80 and a fitted value of 70 give a change of 10.
                var val = GetValueIn(SqlCommands.GetHistoryConverted((ushort)Address, (uint)Device, Time.Subtract(TimeSpan.FromDays(days)), Time), days);
                if (val != null)
                {
                    return Value - val.Value;
                }

                // When no fit is possible the change is reported as 0.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        private static double? GetValueIn(IEnumerable<HistoryItem> history, double days)
        {
            try
            {
                List<HistoryItem> sh;
                // Windows of two days or less are fitted on the raw samples, and longer ones on
                // the series from GetByHourHistory.
                if (days <= 2)
                {
                    sh = history.ToList();
                }
                else
                {
                    sh = TrendRpeProcessor.GetByHourHistory(history);
                }

                if (sh.Count > 1)
                {
                    var h = history.LastOrDefault();
                    if (h != null)
                    {
                        double[,] res = new double[2, sh.Count];
                        for (int i = 0; i < sh.Count; i++)
                        {
                            res[0, i] = sh[i].Time.Ticks;
                            res[1, i] = sh[i].Value;
                        }

                        ASqr coef = new ASqr(res, sh.Count);
                        // The fitted curve is evaluated days before the last raw sample; a NaN or
                        // infinite result gives null.
                        double v = coef.Fi(h.Time.Subtract(TimeSpan.FromDays(days)).Ticks);
                        if (!Double.IsNaN(v) && !Double.IsInfinity(v))
                        {
                            return v;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                return null;

            }
            catch
            {
                return null;
            }
        }

        public double PDLocation(uint device0, int channel0, uint device1, int channel1, string deviceType = "GIS-DM")
        {
            try
            {
                // Delegates to the current GisShematicProcessor and passes this value's Time as
                // the moment of the location; any exception gives NaN.
                return GisShematicProcessor.Current.PDLocation(device0, channel0, device1, channel1, Time, deviceType);
            }
            catch
            {
                return double.NaN;
            }
        }

        public override string ToString()
        {
            // Value 12.3456 with State 0 is shown as "[time - 12.346 (0)]"; the time part uses the
            // default DateTime format of the current culture.
            return String.Format("[{0} - {1} ({2})]", Time, Math.Round(Value, 3), State);
        }

    }

    /// <summary>
    /// Message for system log
    /// </summary>
    sealed class Logmessage
    {
        /// <summary>
        /// Holds one log entry; every property is set only here, so an entry does not change after
        /// creation.
        /// </summary>
        public Logmessage(string message, string caller, int state, DateTime time)
        {
            Message = message;
            State = state;
            Caller = caller;
            Time = time;
        }

        /// <summary>
        /// State 0, 1 or 2
        /// </summary>
        public int State { get; private set; }

        /// <summary>
        /// Source
        /// </summary>
        public string Caller { get; private set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Taken from the Time of the ComplexValue that logged the message.
        /// </summary>
        public DateTime Time { get; private set; }

    }

    /// <summary>
    /// Allowed on methods only and not inherited by overrides; Text is the description, Input a
    /// readable summary of the inputs, and Args the parameter names, which may be empty.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class MTDescriptionAttribute : Attribute
    {
        public MTDescriptionAttribute(string text, string input, params string[] args)
        {
            this.Args = args;
            this.Text = text;
            this.Input = input;
        }

        public string[] Args
        {
            get;
            private set;
        }

        public string Text
        {
            get;
            private set;
        }

        public string Input
        {
            get;
            private set;
        }
    }
}
