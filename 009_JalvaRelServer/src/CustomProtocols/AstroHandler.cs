/*
 * Polls Modbus-connected temperature devices whose type matches DeviceType, reads each channel's
 * temperature profile segment by segment, stores the readings in the database and caches them for
 * callers. The constructor runs Init, which loads cable objects and device records from the
 * database and builds one AstroDevice for each matching device that some segment refers to. If any
 * exist, it starts an immediate poll and then a 5-second timer. Each tick starts one task per idle
 * device, and that task runs ReadData(AstroDevice): it selects channels over Modbus, reads ranges,
 * updates the per-segment and per-channel info and can compute permittable currents. The public
 * ReadData(DeviceInfo, ...) turns that cached info into an AddressRelatedList of measures at fixed
 * address blocks. _objects and _astroDevices are shared state; Init, TimerEvent and Dispose hold
 * _lock while using them, and the device tasks run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalvaRel.Data;
using JalvaRel.Server.DB;
using System.IO.MemoryMappedFiles;
using Modbus.Device;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using JalvaRel.IO;
using System.Collections;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// DeviceType is virtual, so a subclass can filter devices by another type string while this
    /// attribute still carries DEVICETYPE.
    /// </summary>
    [HandlerDeviceType(DEVICETYPE, CustomProtocolHandlerType.Default)]
    public class AstroHandler : ICustomProtocolHandler, IDisposable
    {
        /// <summary>
        /// Init compares this value, through the virtual DeviceType, with DeviceInfo.Type to choose
        /// which devices are polled.
        /// </summary>
        public const string DEVICETYPE = "ASTRO";
        /// <summary>
        /// Absolute zero in Celsius is the marker for a point with no usable reading; code
        /// everywhere drops such points with a "&gt; NULL_TEMPERATURE" test.
        /// </summary>
        public const double NULL_TEMPERATURE = -273.15;
        /// <summary>
        /// GetTemperature turns raw readings outside [L, H] into NULL_TEMPERATURE; InRange also
        /// uses L as its lower bound.
        /// </summary>
        public const double TEMPERATURE_THRESHOLD_L = -70;
        public const double TEMPERATURE_THRESHOLD_H = 250;

        /// <summary>
        /// Held by Init, TimerEvent and Dispose so reloading, dispatching and disposing do not
        /// overlap; device reads on their own tasks do not take it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Cable objects whose segments tie a DeviceId and channel to a distance range, an offset,
        /// settings and a TemperatureInfo.
        /// </summary>
        protected readonly List<DistObject> _objects = new List<DistObject>();
        /// <summary>
        /// One entry per device of this type that at least one segment refers to; rebuilt by Init.
        /// </summary>
        private readonly List<AstroDevice> _astroDevices = new List<AstroDevice>();

        /// <summary>
        /// Localized texts sent as error messages when a device reports the Init or Fault state.
        /// </summary>
        private string SFault { get; } = Properties.Resources.DTS_Fault;
        private string SInit { get; } = Properties.Resources.DTS_Init;

        /// <summary>
        /// Poll period in milliseconds.
        /// </summary>
        private const int ASTRO_QUERI_INTERVAL = 5000;
        /// <summary>
        /// Stays null when Init finds no devices; Dispose checks for that.
        /// </summary>
        private readonly System.Timers.Timer _timer;

        public AstroHandler()
        {
            // Init runs before _timer is assigned, so its stop-timer step does nothing on this
            // call.
            Init();
            if (_astroDevices.Count > 0)
            {
                _timer = new System.Timers.Timer(ASTRO_QUERI_INTERVAL);
                _timer.Elapsed += _timer_Elapsed;
                // The timer is created but not started here; the first TimerEvent starts it in its
                // finally block, so polling begins at once and repeats every ASTRO_QUERI_INTERVAL
                // after that.
                Task.Factory.StartNew(TimerEvent);
            }
        }

        /// <summary>
        /// Fixed capabilities: the handler neither converts nor limits values and has no protocol
        /// id.
        /// </summary>
        public CustomProtocolHandlerType Type { get { return CustomProtocolHandlerType.Default; } }
        public string ProtocolId { get { return null; } }
        public bool CanConvertValue { get { return false; } }

        public bool CanLimitValue { get { return false; } }

        /// <summary>
        /// Virtual so a subclass can claim a different device type; Init filters devices by this
        /// value.
        /// </summary>
        public virtual string DeviceType
        {
            get
            {
                return DEVICETYPE;
            }
        }

        /// <summary>
        /// Makes up to three attempts. A thrown exception waits 1 s before the next attempt, and a
        /// null result retries at once. After three failures it throws, and Init catches and logs
        /// that.
        /// </summary>
        private static List<DistObject> GetDistObjects()
        {
	        for (var i = 0; i < 3; i++)
	        {
		        try
		        {
					var result = SqlCommands.GetDistObjects();
					if (result != null)
						return result;
				}
		        catch
				{
					Thread.Sleep(1000);
		        }
	        }

	        throw new Exception("Failed to load cable settings!");
        }

		private static IEnumerable<DeviceInfo> GetDeviceInfo()
		{
			for (var i = 0; i < 3; i++)
			{
				try
				{
					// Same retry scheme as GetDistObjects, applied to device records.
					var result = SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus);
					if (result != null)
						return result;
				}
				catch
				{
					Thread.Sleep(1000);
				}
			}

			throw new Exception("Failed to load devices!");
		}

		/// <summary>
		/// Rebuilds _objects and _astroDevices from the database. A failure anywhere leaves the
		/// lists partly or fully empty, and only a log entry records it.
		/// </summary>
		private void Init()
		{
			lock (_lock)
			{
				try
				{
					// Stops polling while the lists are cleared and refilled.
					if (_timer != null)
						_timer.Stop();
					_objects.Clear();
					_astroDevices.Clear();

					_objects.AddRange(GetDistObjects());
					var dev = GetDeviceInfo();
					// Groups all segments by DeviceId and inner-joins the groups with the device
					// list on Id, keeping only devices of this handler's type. For example,
					// segments on device 5 channels 0 and 1 and on device 7 give two groups; if
					// only device 5 has the matching type, one AstroDevice is built. Devices with
					// no segments are never included.
					var devs = _objects
						.SelectMany(o => o.Segments)
						.GroupBy(s => s.DeviceId)
						.Join(
							dev,
							a => a.Key,
							b => b.Id,
							(a, b) => new { list = a, info = b })
						.Where(a => a.info.Type == DeviceType)
						.Select(a => new AstroDevice { Info = a.info });
					// The LINQ query is deferred and first runs here, inside the try, so errors
					// from the join are caught too.
					_astroDevices.AddRange(devs);
				}
				catch (Exception ex)
				{
					// Errors are logged and swallowed, so the constructor still completes; with no
					// devices it creates no timer.
					OutDebugMessage(ex);
				}
			}				
		}

		/// <summary>
		/// Elapsed fires on a thread-pool thread and only forwards to TimerEvent.
		/// </summary>
		private void _timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			TimerEvent();
		}

		private void TimerEvent()
		{
			lock (_lock)
			{
				try
				{
					// Stops the timer while reads are dispatched, and the finally block restarts
					// it. The reads run on their own tasks, so the next tick comes one interval
					// after dispatch, however long the reads take.
					_timer.Stop();

					// Devices still busy from an earlier tick are skipped, so each device has at
					// most one read running at a time; ProcessDevice sets and clears IsProcessing.
					var devices = _astroDevices.Where(d => !d.IsProcessing);
					foreach (var device in devices)
						Task.Factory.StartNew(ProcessDevice, device);
				}
				catch (Exception ex)
				{
					OutDebugMessage(ex);
				}
				finally
				{
					_timer.Start();
				}
			}
		}

        /// <summary>
        /// Converts degrees to radians, e.g. 180 gives pi.
        /// </summary>
        private double DegreeToRadian(double angle)
        {
            return Math.PI * angle / 180.0;
        }

        /// <summary>
        /// Task body for one device; state is the AstroDevice that TimerEvent passes in.
        /// </summary>
        private void ProcessDevice(object state)
        {
            var device = state as AstroDevice;
            if (device == null)
                return;
            try
            {
                // IsProcessing is cleared in finally even when the read throws, so the device is
                // picked up again on the next tick.
                device.IsProcessing = true;
                ReadData(device);
            }
            catch(Exception e)
            {
                // Any exception marks the device faulted, and the public ReadData then reports it
                // as Disconnected until a later read starts and clears the flag.
                device.IsFaulted = true;
                OutDebugMessage(e);
            }
            finally
            {
                device.IsProcessing = false;
            }
        }

        /// <summary>
        /// The base version always reports Ready; a subclass can query the device over the open
        /// master.
        /// </summary>
        protected virtual AstroDeviceState GetDeviceState(ModbusMaster master, AstroDevice device)
        {
            return AstroDeviceState.Ready;
        }

        /// <summary>
        /// The base version returns null, which makes ReadData keep the Rfm values it gathered
        /// segment by segment.
        /// </summary>
        protected virtual List<DistValue> ReadRfm(ModbusMaster master, AstroDevice device, uint channel)
        {
            return null;
        }

        /// <summary>
        /// One complete poll of a device: it sets channels and averages, then for each channel in
        /// ascending order selects it, reads every segment range, stores and caches the values, and
        /// finally clears coil 0.
        /// </summary>
        protected virtual void ReadData(AstroDevice device)
        {
            LogMessage("Connecting to: " + (device.Info?.ToString()));
            // The master is disposed at the end of the using block, including on the early return
            // for a non-Ready state.
            using (var master = ComplexReader.CreateMorbusMaster(device.Info, true))
            {
                // Cleared at the start of each pass; ProcessDevice sets it again if this pass
                // throws.
                device.IsFaulted = false;
                double? cut = null, min = null;
                double offset;
                uint? overrideAverages = null;

                // Takes the first segment of this device whose settings have OverrideAverages > 0;
                // that one value replaces the configured averages for every channel of the device.
                var settings = _objects
                    .SelectMany(o => o.Segments)
                    .Where(s => s.DeviceId == device.Info.Id && s.Settings != null)
                    .Select(s => s.Settings)
                    .Where(s => s.OverrideAverages > 0)
                    .FirstOrDefault();
                if (settings != null)
                {
                    overrideAverages = (uint)settings.OverrideAverages;
                }

                // When the state is not Ready, nothing is read and IsBlank keeps its value; the
                // public ReadData turns the state into a Faulted result.
                device.State = GetDeviceState(master, device);
                if (device.State != AstroDeviceState.Ready)
                {
	                LogMessage(
		                "WARNING: state is \"" + device.State + "\" (device: " + device.Info + ")");
                    return;
                }

                var channels = _objects
                    .SelectMany(o => o.Segments)
                    .Where(s => s.DeviceId == device.Info.Id)
                    .Select(s => s.Channel)
                    .Distinct()
                    .ToArray();

                // Enables the coils for the channels used and writes the averages before any
                // channel is read.
                CheckChannelsEnabledChannel(master, device, channels, overrideAverages);

                // Both collections get one average per segment, keyed by channel. The Un entry is
                // taken before TemperatureFactory.Calculate runs on the list and the Av entry
                // after, and GetCurrent later receives them as shield and core.
                var channelDatasAv = new ChannelDataCollection();
                var channelDatasUn = new ChannelDataCollection();

                // Groups segments by channel in ascending order, so channels are selected and read
                // one after another on the device.
                foreach (var group in _objects
                    .SelectMany(o => o.Segments)
                    .Where(s => s.DeviceId == device.Info.Id)
                    .GroupBy(s => s.Channel)
                    .OrderBy(s => s.Key))
                {
                    // min collects the nearest cut and offset the running offset for the current
                    // channel only.
                    min = null;
                    offset = 0;

                    var valuesF = new List<DistValue>();
                    var rfmValues = new List<DistValue>();

                    // A channel that cannot be selected is skipped, and its cached info keeps its
                    // previous values.
                    if (!EnableChannel(master, device, group.Key))
                        continue;

                    var info = device.GetTemperatureInfo(group.Key);
                    // MinValue is the marker for "no valid point yet" and becomes NaN after the
                    // loop.
                    var maxT = double.MinValue;

                    // Segments are read in ascending Min order, and offset adds up in that order.
                    // For example, segment offsets 1.5 and 2 give read offsets 1.5 for the first
                    // segment and 3.5 for the second.
                    foreach (var segment in group.OrderBy(g => g.Min))
                    {
                        offset += segment.Offset;

                        LogMessage("Reading temperature; " + segment.From + " - " + segment.To + " (device: " + device.Info + "): ");
                        var values = ReadRange(master, device, group.Key, segment, offset, out cut);

                        // Register 0 is set to channel + 30001 before the Rfm read and set back to
                        // channel + 1, the value EnableChannel selects, afterwards. For example,
                        // channel 2 writes 30003 and then 3, with a 200 ms pause before the read.
                        if(ServerVariables.Factory.ReadRfm)
                        {
                            master.WriteSingleRegister(device.Info.Address, 0, (ushort)(group.Key + 30001));
                            System.Threading.Thread.Sleep(200);
                            double? rfmCut;
                            var valuesRfm = ReadRange(master, device, group.Key, segment, offset, out rfmCut, true);
                            master.WriteSingleRegister(device.Info.Address, 0, (ushort)(group.Key + 1));

                            if (valuesRfm != null)
                            {
                                // Rfm values are stored with the last argument set to 2;
                                // temperatures below use 1.
                                SqlCommands.InsertDistValuesExtra(valuesRfm, segment.Id, DateTime.Now, 2);
                                rfmValues.AddRange(valuesRfm);
                            }
                        }
                        // Only valid points count toward the channel's highest raw temperature.
                        if (values != null)
                        {
                            var tmax = values.Where(v => v.Value > NULL_TEMPERATURE);
                            if (tmax.Any())
                                maxT = Math.Max(maxT, tmax.Max(f => f.Value));
                        }

                        // Post-processing uses only segments that read values without a cut.
                        if(ServerVariables.Factory.EnablePostProcessing && values != null && values.Count > 0 && cut == null)
                        {
                            channelDatasUn.Add((int)group.Key, values.Average(v => v.Value));
                            TemperatureFactory.Current.Calculate(
                                segment.Id,
                                values,
                                segment.Settings);

                            channelDatasAv.Add((int)group.Key, values.Average(v => v.Value));
                        }

                        // The channel's cut is the smallest cut among its segments.
                        if (cut != null)
                        {
                            if (min != null)
                                min = Math.Min(min.Value, cut.Value);
                            else
                                min = cut.Value;
                        }

                        // A failed or empty read stores nothing and leaves that segment's
                        // TemperatureInfo with its previous contents.
                        if (values == null || values.Count == 0)
                            continue;

                        SqlCommands.InsertDistValues(values, segment.Id, DateTime.Now, 1);

                        // Updates the segment-level info with this segment's values and cut.
                        SetTemperatureInfo(segment.TemperatureInfo, values, cut);
                        valuesF.AddRange(values);
                    }

                    // Channel-level info combines all segments of the channel: their values, the
                    // highest raw value and the nearest cut.
                    if (info != null)
                    {
                        if (maxT == double.MinValue)
                            maxT = double.NaN;
                        info.MaxUnconverted = maxT;
                        SetTemperatureInfo(info, valuesF, min);

                        // Rfm data from the virtual ReadRfm takes precedence; otherwise the Rfm
                        // values read per segment are used, and that list is empty when Rfm
                        // reading is off.
                        var rfmV = ReadRfm(master, device, group.Key);
                        if (rfmV != null && rfmV.Count > 0)
                        {
                            info.Temperature = valuesF;
                            info.Reflectogram = rfmV;
                        }
                        else
                        {
                            info.Temperature = valuesF;
                            info.Reflectogram = rfmValues;
                        }
                    }
                }

                // Computes permittable currents for two groups of three channels: 0 to 2 and 3 to
                // 5.
                if(ServerVariables.Factory.EnablePostProcessing)
                {
                    GetCurrent(channelDatasAv, channelDatasUn, 0, device);
                    GetCurrent(channelDatasAv, channelDatasUn, 3, device);
                }

                // SaveFile does nothing in the base class; it runs only when a save path is
                // configured.
                if(!string.IsNullOrEmpty(ServerVariables.Factory.SaveTemperatureInfoPath))
                {
                    SaveFile(device);
                }

                // Clears coil 0, which CheckChannelsEnabledChannel set at the start of the pass.
                EndEnableChannel(master, device);
                // Once a pass finishes, the public ReadData stops answering with a bare Connected
                // result for this device.
                device.IsBlank = false;
            }
        }

        protected virtual void SaveFile(AstroDevice device) { }

        /// <summary>
        /// True only for a value present and strictly between TEMPERATURE_THRESHOLD_L and 300.
        /// </summary>
        private static bool InRange(double? value)
        {
            if (!value.HasValue)
                return false;
            return value.Value > TEMPERATURE_THRESHOLD_L && value.Value < 300;
        }

        /// <summary>
        /// Treats channels offset, offset + 1 and offset + 2 as a set of three and asks
        /// TemperatureFactory for permittable currents from their average core and shield
        /// temperatures. A channel average outside InRange is replaced by the previous channel's
        /// value. The first channel has no previous value, so an out-of-range value there, a
        /// missing average or missing settings stops the method and changes nothing. For example,
        /// with offset 3, if channel 4 averages 400 it takes channel 3's value. All exceptions are
        /// swallowed.
        /// </summary>
        internal void GetCurrent(ChannelDataCollection core, ChannelDataCollection shield, int offset, AstroDevice device)
        {
            try
            {
                double[] seriesA = new double[3];
                double[] seriesB = new double[3];
                CableTemperatureSettings[] settings = new CableTemperatureSettings[3];

                int index;

                double? lastCore = null;
                double? lastShield = null;

                for (int i = 0; i < 3; i++)
                {
                    index = i + offset;

                    double? temp = core.Average(index);
                    double? temp2 = shield.Average(index);

                    if (!InRange(temp))
                        temp = lastCore;
                    if (!InRange(temp2))
                        temp2 = lastShield;

                    settings[i] = _objects
                        .SelectMany(o => o.Segments)
                        .Where(s => s.DeviceId == device.Info.Id && s.Channel == (uint)index)
                        .Select(e => e.Settings).FirstOrDefault();
                    // Returning here leaves every MaxCurrent unchanged, including channels already
                    // looped over.
                    if (!temp.HasValue || !temp2.HasValue || settings[i] == null)
                        return;
                    seriesA[i] = temp.Value;
                    seriesB[i] = temp2.Value;

                    lastCore = temp;
                    lastShield = temp2;
                }

                var permIg = TemperatureFactory.Current.CalculatePermittableCurrent(
                    seriesA,
                    seriesB,
                    settings,
                    device.Info.Id,
                    offset);
                if (permIg == null)
                    return;
                // IgA, IgB and IgC go to channels offset, offset + 1 and offset + 2; channels with
                // no ChannelData entry are skipped.
                for (int i = 0; i < 3; i++)
                {
                    index = i + offset;

                    CalculatedTemperatureInfo info;
                    if (!device.ChannelData.TryGetValue((uint)index, out info))
                        continue;
                    switch (i)
                    {
                        case 0:
                            info.MaxCurrent = permIg.IgA;
                            break;
                        case 1:
                            info.MaxCurrent = permIg.IgB;
                            break;
                        case 2:
                            info.MaxCurrent = permIg.IgC;
                            break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Default number of averages from server settings; an OverrideAverages value in segment
        /// settings takes precedence.
        /// </summary>
        protected virtual uint GetNumberOfAverages(AstroDevice device)
        {
            return ServerVariables.Factory.DistMeasureAverages;
        }

        /// <summary>
        /// Holding register 2 holds the highest coil index, so the coil count is that value + 1.
        /// Coil ch + 1 enables channel ch and coil 0 is handled separately. For example, register
        /// value 4 gives coils 0 to 4, with channels 0 to 3 on coils 1 to 4. The coil bank is
        /// written only when it differs from the wanted pattern, where coil 0 is false; then coil 0
        /// is set true and holding register 1 gets the averages. Errors are logged, and the read
        /// goes on anyway.
        /// </summary>
        protected virtual void CheckChannelsEnabledChannel(
            ModbusMaster master, 
            AstroDevice device, 
            uint[] channels, 
            uint? overrideAverages)
        {
            try
            {
                LogMessage("Setting enabled channels (device: " + device.Info + ")");
	            
                uint averages = GetNumberOfAverages(device);
                if (overrideAverages.HasValue)
                    averages = overrideAverages.Value;

                var channs = master.ReadHoldingRegisters(device.Info.Address, 2, 1);
                if (channs == null || channs.Length == 0)
                    return;

                // The coil array has one slot per coil, starting at coil 0.
                ushort channelCount = (ushort)(channs[0] + 1);
                var coilOn = new bool[channelCount];
                var realCoils = master.ReadCoils(device.Info.Address, 0, channelCount);

                if (realCoils.Length < channelCount)
                    return;

                // Channel ch maps to coil ch + 1.
                foreach (var ch in channels)
                    coilOn[ch + 1] = true;

                if (!coilOn.SequenceEqual(realCoils))
                {
                    master.WriteMultipleCoils(device.Info.Address, 0, coilOn);
                }

                master.WriteSingleCoil(device.Info.Address, 0, true);
                master.WriteSingleRegister(device.Info.Address, 1, (ushort)averages);
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
            }
        }

        /// <summary>
        /// Clears coil 0 at the end of a pass; any Modbus error is ignored.
        /// </summary>
        public static void EndEnableChannel(ModbusMaster master, AstroDevice device)
        {
            try
            {
                master.WriteSingleCoil(device.Info.Address, 0, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Waits for input ch + 1 to be set, then writes ch + 1 to holding register 0 and reads it
        /// back to confirm the selection. It returns false when the input read comes back short,
        /// when the register does not match, or on any exception.
        /// </summary>
        public static bool EnableChannel(ModbusMaster master, AstroDevice device, uint channel)
        {
            try
            {
                var channs = master.ReadHoldingRegisters(device.Info.Address, 2, 1);
                if (channs == null || channs.Length == 0)
                    return false;

                LogMessage("Check channel " + (channel + 1) + " (device: " + device.Info + ")");

                ushort channelCount = (ushort)(channs[0] + 1);
                // Polls up to 8192 times at 256 ms, about 35 minutes at most. When the input never
                // turns on, the loop simply ends and the selection is still written.
                for (int i = 0; i < 8192; i++)
                {
                    bool[] coils = master.ReadInputs(device.Info.Address, 0, channelCount);
                    if (coils.Length < channelCount)
                        return false;
                    if (coils[channel + 1])
                        break;
                    Thread.Sleep(256);
                }
                master.WriteSingleRegister(device.Info.Address, 0, (ushort)(channel + 1));

                // For example, channel 2 is confirmed only when register 0 reads back 3.
                var regs = master.ReadHoldingRegisters(device.Info.Address, 0, 1);
                return regs.Length != 0 && regs[0] == channel + 1;
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
                return false;
            }
        }

        /// <summary>
        /// For each point, averages every point whose distance lies strictly within plus or minus
        /// FloatingAverage and rounds the mean distance to DistanceRound places. For example, with
        /// a window of 1, points at 0, 0.5 and 1 with values 10, 20 and 30 give 0.5 and 20 for the
        /// middle point. A window of 0 or less returns the input list unchanged.
        /// </summary>
        private static List<DistValue> RollingAverage(List<DistValue> values)
        {
            var average = ServerVariables.Factory.FloatingAverage;
            if (average > 0)
            {
                var lvalues = new List<DistValue>();
                foreach (var value in values)
                {
                    // Scans the whole list for each point, so the work grows with the square of
                    // the point count.
                    var ldata = values
                        .Where(i => i.Distance > value.Distance - average && i.Distance < value.Distance + average)
                        .ToArray();
                    if (ldata.Length == 0)
                        continue;
                    lvalues.Add(new DistValue(Math.Round(ldata.Average(r => r.Distance), DistanceRound), ldata.Average(r => r.Value)));
                }
                return lvalues;
            }
            return values;
        }

        const int DistanceRound = 2;

        /// <summary>
        /// Reads one segment as temperatures, or as dB values when readRfm is set. Distances are
        /// divided by the resolution to get register indices, and dist shifts them by (1 + offset)
        /// / resolution. For example, resolution 0.5, From 10, To 60 and offset 0 give indices 20
        /// to 120 and a shift of 2, so one block of 100 registers is read from address 22. It
        /// returns null on any error or when the shifted start is negative, and it sets cut where
        /// the fibre ends.
        /// </summary>
        protected List<DistValue> ReadRange(ModbusMaster master, AstroDevice device, uint channel, DistSegment segment, double offset, out double? cut, bool readRfm = false)
        {
            // A positive per-segment resolution replaces the global one.
            double distRange = ServerVariables.Factory.DistanceResolution;
            if (segment.Settings != null && segment.Settings.OverrideDistanceResolution > 0)
                distRange = segment.Settings.OverrideDistanceResolution;
            cut = null;
            try
            {
                double db;
                double distance;
                ushort[] data = new ushort[0];
                double dist = ((1.0 + offset) / distRange);
                var values = new List<DistValue>();
                var min = segment.From / distRange;
                var max = segment.To / distRange;
                bool hasDistRev = false;
                double dev = segment.To;
                // When From > To, the bounds are swapped, the end check uses From, and the result
                // is mirrored by Reverse before averaging.
                if (min > max)
                {
                    min = segment.To / distRange;
                    max = segment.From / distRange;
                    dev = segment.From;
                    hasDistRev = true;
                }
                if ((dist + min) < 0)
                    return null;

                // Input register 0 gives the fibre-break position in resolution units. It is made
                // a cut only when it falls strictly inside this segment after the offset is
                // subtracted.
                if(ServerVariables.Factory.ReadFiberBreak)
                {
                    data = master.ReadInputRegisters(device.Info.Address, 0, 1);
                    if (data != null && data.Length > 0)
                    {
                        var fdist = data[0] * distRange - offset;
                        if (fdist > min * distRange && fdist < max * distRange)
                            cut = fdist;
                    }
                }
                
                // Reads in blocks of 100 registers; a break below ends only the current block.
                for (var i = min; i < max; i += 100)
                {
                    data = master.ReadInputRegisters(
                        device.Info.Address,
                        (ushort)Math.Round(i + dist),
                        100);
                    var data2 = new short[data.Length];
                    Buffer.BlockCopy(data, 0, data2, 0, data.Length * 2);
                    for (var j = 0; j < data.Length; j++)
                    {
                        // The distance comes from the index without the shift, so the offset moves
                        // only which registers are read, not the reported distances.
                        distance = Math.Round((i + j) * distRange, DistanceRound);
                        if(readRfm)
                        {                            
                            db = GetDB(data2[j]);
                            // Each register becomes one point per whole metre inside its
                            // resolution step. For example, resolution 2 at distance 10 gives
                            // points 10 and 11 with the same value, while resolution 0.5 gives one
                            // point.
                            for (double d = distance; d < (distance + distRange); d++)
                            {
                                values.Add(new DistValue(d, db));
                            }
                        } 
                        else
                        {
                            // Once a cut is known, every point at or beyond it is forced to
                            // NULL_TEMPERATURE. The first invalid point, or the first point past
                            // ForceCut, sets the cut and keeps its own value.
                            db = GetTemperature(data2, j, segment, distance);
                            if (cut != null)
                            {
                                if (distance >= cut.Value)
                                    db = NULL_TEMPERATURE;
                            }
                            else if (db <= NULL_TEMPERATURE)
                            {

                                cut = distance;
                            }
                            else if (segment.Settings != null && segment.Settings.ForceCut > 0 && distance > segment.Settings.ForceCut)
                            {
                                cut = distance;
                            }
                            // Points beyond the segment's far end are dropped.
                            if (distance > dev)
                                break;
                            for (double d = distance; d < (distance + distRange); d++)
                            {
                                values.Add(new DistValue(d, db));
                            }
                        }
                    }
                }
                return hasDistRev ? RollingAverage(Reverse(values)) : RollingAverage(values);
            }
            catch
            {
                // On failure, cut keeps any value set before the exception.
                return null;
            }
        }

		/// <summary>
		/// The signed register is taken bit for bit as unsigned and then converted with 20 ·
		/// log10(v / 16383 − 2).
		/// </summary>
		protected virtual double GetDB(short value)
		{
			var valuer = BitConverter.ToUInt16(BitConverter.GetBytes(value), 0);
			return 20 * (Math.Log10((valuer / 16383.0) - 2));
		}

        /// <summary>
        /// Mirrors distances within their own span, d becoming max − (d − min), and sorts
        /// ascending. For example, 10, 11 and 12 with values a, b and c become 10: c, 11: b and 12:
        /// a. An empty list is returned as is.
        /// </summary>
        private static List<DistValue> Reverse(List<DistValue> values)
        {
            if (values.Count == 0)
                return values;
            double distance;
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < values.Count; i++)
            {
                distance = values[i].Distance;
                min = Math.Min(min, distance);
                max = Math.Max(max, distance);
            }

            return values
                .Select(v => new DistValue(max - (v.Distance - min), v.Value))
                .OrderBy(i => i.Distance)
                .ToList();
        }

        /// <summary>
        /// Maps value linearly from [min, max] to [minScale, maxScale] and clamps the result; a NaN
        /// or infinite result, as when min equals max, gives minScale. For example, 5 on 0..10
        /// mapped to 0..100 gives 50.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + (((value - min)/(max - min))*(maxScale - minScale));
            if (double.IsNaN(result) || double.IsInfinity(result))
                return minScale;
            if (result < minScale)
                return minScale;
            if (result > maxScale)
                return maxScale;
            return result;
        }

        private static double GetTemperature(short[] data, int index, DistSegment segment, double distance)
        {
            // Registers hold hundredths of a degree as signed values: 2534 gives 25.34 and −7500
            // gives −75, which is below the threshold and becomes NULL_TEMPERATURE.
            var db = data[index] / 100.0;
            if (db < TEMPERATURE_THRESHOLD_L || db > TEMPERATURE_THRESHOLD_H)
                return NULL_TEMPERATURE;
            if (segment.Settings != null)
            {
                // TOffset is added after the threshold check, so the result can lie outside the
                // thresholds.
                db += segment.Settings.TOffset;
            }
            return db;
        }

        /// <summary>
        /// Sets MaxUnconverted to the highest valid value; NaN when fewer than two valid points
        /// exist.
        /// </summary>
        private void SetTemperatureInfoUnconverted(CalculatedTemperatureInfo info, List<DistValue> values)
        {
            try
            {
                if (info == null || values == null)
                    return;
                DistValue[] sorted = values.Where(v => v.Value > NULL_TEMPERATURE).ToArray();
                if (sorted.Length > 1)
                {
                    var maxValue = sorted.OrderByDescending(v => v.Value).FirstOrDefault();
                    if(maxValue != null)
                        info.MaxUnconverted = maxValue.Value;
                    else
                        info.MaxUnconverted = double.NaN;
                }
                else
                {
                    info.MaxUnconverted = double.NaN;
                }
            }
            catch(Exception ex)
            {
                OutDebugMessage(ex);
            }
        }

        /// <summary>
        /// Computes Avg, Max and Min over valid points, needing at least two; otherwise Avg is NaN
        /// and Max and Min are null. Cut is (cut, 1) when known and (0, 0) otherwise. UpdateHistory
        /// is called after these fields are set.
        /// </summary>
        protected void SetTemperatureInfo(CalculatedTemperatureInfo info, List<DistValue> values, double? cut)    
        {
            try
            {
                if (info == null || values == null)
                    return;
                DistValue[] sorted = values
                    .Where(v => v.Value > NULL_TEMPERATURE)
                    .OrderByDescending(v => v.Value)
                    .ToArray();
                // The list is sorted descending, so index 0 is the maximum and the last index the
                // minimum.
                if (sorted.Length > 1)
                {
                    info.Avg = sorted.Average(v => v.Value);
                    info.Max = new DistValueData(sorted[0]);
                    info.Min = new DistValueData(sorted[sorted.Length - 1]);
                }
                else
                {
                    info.Avg = double.NaN;
                    info.Max = null;
                    info.Min = null;
                }
                if (cut != null)
                    info.Cut = new DistValueData(cut.Value, 1);
                else
                    info.Cut = new DistValueData(0, 0);
                info.UpdateHistory();
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex);
            }
        }

        /// <summary>
        /// Packs each channel's cached temperature and Rfm points into DtsBlocks, with distances
        /// and values cast to float, for channels 0 up to maxChannel − 1. BlockResult is created
        /// only when at least one channel has data, and exceptions are swallowed.
        /// </summary>
        private static void SaveBlocks(AstroDevice device, int maxChannel, AddressRelatedList result)
        {
            try
            {
                // The save time is stamped before packing and reused as the result time.
                device.LastBlockSave = DateTime.Now;
                var list = new Dictionary<uint, byte[]>();
                for (uint channel = 0; channel < maxChannel; channel++)
                {
                    var info = device.GetTemperatureInfo(channel);
                    if (info == null || info.Temperature == null)
                        continue;
                    var block = new JalvaRel.Data.Dts.DtsBlock();
                    block.Temperature.AddRange(
                        info.Temperature.Select(i => new Data.Dts.DtsPoint
                        {
                            X = (float)i.Distance,
                            Y = (float)i.Value
                        }));
                    if (info.Reflectogram != null)
                    {
                        block.Rfm.AddRange(
                            info.Reflectogram.Select(i => new Data.Dts.DtsPoint
                            {
                                X = (float)i.Distance,
                                Y = (float)i.Value
                            }));
                    }
                    // Blocks are keyed by channel, and each channel is added at most once.
                    list.Add(channel, Data.Dts.stDtsBlockResult.Pack(block));
                }
                if (list.Count > 0)
                {
                    result.BlockResult = new JalvaRel.IO.F73.Function73ResultBlocks
                    {
                        Time = device.LastBlockSave
                    };
                    foreach (var item in list)
                    {
                        result.BlockResult.Blocks.Add(new IO.F73.F73Block(item.Value, (int)item.Key, false));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Serves the cached state of one device. Unknown or faulted devices give Disconnected,
        /// non-Ready devices give Faulted, and a device not yet read gives Connected. Otherwise
        /// values are streamed from channel and segment infos at fixed address blocks, with the
        /// optional double-check below. Any exception gives Disconnected.
        /// </summary>
        public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
        {
            try
            {
                var dev = _astroDevices.FirstOrDefault(d => d.Info.Id == device.Id);
                if (dev == null || dev.IsFaulted)
                    return AddressRelatedList.Disconnected;
                // Init adds SInit with code 0 and Fault adds SFault with code 2; any other
                // non-Ready state gives Faulted with no message.
                if (dev.State != AstroDeviceState.Ready)
                {
                    var devState = AddressRelatedList.Faulted;
                    switch (dev.State)
                    {
                        case AstroDeviceState.Init:
                            {
                                devState.ErrorMessages.Add(
                                    new IO.Core.DeviceCondition(IO.Core.DeviceConditionMode.Error, SInit, 0));
                                break;
                            }
                        case AstroDeviceState.Fault:
                            {
                                devState.ErrorMessages.Add(new IO.Core.DeviceCondition(
                                                                IO.Core.DeviceConditionMode.Error, SFault, 2));
                                break;
                            }
                    }
                    return devState;
                }
                if (dev.IsBlank)
                    return AddressRelatedList.Connected;

                var result = new AddressRelatedList { HasConnected = !dev.IsFaulted };

                var list = new CustomMeasure();
                result.Measures.Add(list);
                double lastCutMax = double.MinValue;

                // Channel-level infos for channels 0 to 7 start at addresses 100, 120 and so on up
                // to 240.
                uint address = 100;
                for (uint i = 0; i < 8; i++)
                {
                    var info = dev.GetTemperatureInfo(i);
                    if (info != null)
                    {
                        list.AddRange(info.StreamValues(address));
                        if (info.Max != null)
                            lastCutMax = Math.Max(lastCutMax, info.Max.Value);
                    }
                    address += 20;
                }

				// Blocks are attached only when the device's HaveToSaveBlocks allows it.
				if(dev.HaveToSaveBlocks)
					SaveBlocks(dev, 8, result);

				var segments = _objects
                    .SelectMany(o => o.Segments)
                    .Where(s => s.DeviceId == device.Id)
                    .ToArray();

				if (segments.Length == 0)
                    return result;

                for (uint i = 0; i < 8; i++)
                {
                    // Segment infos start at 2000 · (channel + 1) + 100 and step by 20 in Order.
                    // For example, channel 0 uses 2100 and 2120, and channel 1 starts at 4100.
                    address = 2000 * (i + 1) + 100;
                    foreach (var s in segments.Where(s => s.Channel == i).OrderBy(s => s.Order))
                    {
                        if (s.TemperatureInfo != null)
                        {
                            list.AddRange(s.TemperatureInfo.StreamValues(address));
                            if (s.TemperatureInfo.Max != null)
                                lastCutMax = Math.Max(lastCutMax, s.TemperatureInfo.Max.Value);
                        }
                        address += 20;
                    }
                }

                // With DouleCheck off, the current result is returned without any threshold
                // handling.
                if (!ServerVariables.Factory.DouleCheck)
                    return result;

	            // When the highest Max first reaches the threshold, the previous result is
	            // returned and the current one only stored. The rise shows from the next call on
	            // if it is still above. For example, with threshold 80 and maxima 50, 90 and 95,
	            // the second call returns the first call's result and the third returns its own.
	            var cutFlag = lastCutMax >= ServerVariables.Factory.DoubleCheckThreshold;
	            var cutFlagLast = dev.IsLastResultAboveThreshold;
	            var resultRet = dev.LastResult;
	            dev.LastResult = result;
	            dev.IsLastResultAboveThreshold = cutFlag;
	            if (resultRet == null || !cutFlag)
                    return result;

	            if (cutFlag && !cutFlagLast && resultRet != null)
                    return resultRet;

	            return result;
            }
            catch
            {
                return AddressRelatedList.Disconnected;
            }
        }

		/// <summary>
		/// Writes an information line to the DTS server log.
		/// </summary>
		internal static void LogMessage(string message)
		{
			ServerLog.Instance.Write(message, ServerLogType.DTS, ServerLogGroup.Message);
		}

		/// <summary>
		/// Logs only the exception message, without the stack trace.
		/// </summary>
		internal static void OutDebugMessage(Exception exc)
		{
			ServerLog.Instance.Write(exc.Message, ServerLogType.DTS, ServerLogGroup.Error);
		}

        /// <summary>
        /// Unhooks and disposes the timer under _lock so it does not overlap a running TimerEvent;
        /// device tasks already started keep running.
        /// </summary>
        public void Dispose()
        {
            if (_timer == null)
                return;
            lock (_lock)
            {
                _timer.Elapsed -= _timer_Elapsed;
                _timer.Dispose();
            }
        }
    }
}
