/*
 * Handles ASTROV2 devices. ReadData polls one device over Modbus channel by channel. For each
 * channel it reads every segment's temperatures, optionally reshapes them with THMShapeCprrector,
 * and stores per-segment values in the database. It keeps the channel's combined temperature and
 * reflectogram on the AstroDevice. A state other than Ready from GetDeviceState stops the pass
 * before any channel is configured.
 */
using JalvaRel.Lora;
using JalvaRel.Data;
using Modbus.Device;
using Modbus.Message;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;

using MySql.Data.MySqlClient;
using System.Data;
using System.Data.Common;

using JalvaRel.Server.DB;
using JalvaRel.Server.ComplexSignals;
using Modbus.Utility;
using netExtensionLib.Asqr;

namespace JalvaRel.Server.CustomProtocols
{
    [HandlerDeviceType("ASTROV2", CustomProtocolHandlerType.Default)]
    public class AstroV2Handler : AstroHandler
    {
        public const string DEVICETYPEV2 = "ASTROV2";

        public AstroV2Handler()
        {
        }

        public override string DeviceType
        {
            get { return DEVICETYPEV2; }
        }

        /// <summary>
        /// Selects the channel by writing channel + 10001 to holding register 0 and reading it
        /// back; a mismatch returns null. Input register 0 gives the point count, and points are
        /// read from register 1 in blocks of at most 100. For 250 points, reads start at 1, 101 and
        /// 201, and the last read is 50 long. Each word is taken as signed hundredths, so 0xFFCE
        /// gives −0.50. The distance is the register index times DistanceResolution, rounded, so
        /// index 10 at 0.4 gives 4.
        /// </summary>
        protected override List<DB.DistValue> ReadRfm(Modbus.Device.ModbusMaster master, AstroDevice device, uint channel)
        {
            try
            {
                master.WriteSingleRegister(device.Info.Address, 0, (ushort)(channel + 10001));
                var result = master.ReadHoldingRegisters(device.Info.Address, 0, 1);
                if (result.Length == 0 || result[0] != channel + 10001)
                {
                    return null;
                }
                var res = ServerVariables.Factory.DistanceResolution;
                var values = new List<DB.DistValue>();
                result = master.ReadInputRegisters(device.Info.Address, 0, 1);
                if (result != null && result.Length > 0)
                {
                    var length = result[0];
                    for (double i = 1; i < 1 + length; i += 100)
                    {
                        result = master.ReadInputRegisters(device.Info.Address, (ushort)i, (ushort)Math.Min(100, 1 + length - i));
                        var results = new short[result.Length];
                        Buffer.BlockCopy(result, 0, results, 0, result.Length * 2);
                        for (int j = 0; j < result.Length; j++)
                        {
                            var dist = (uint)Math.Round((i + j) * res);
                            var temp = results[j] / 100.0;
                            values.Add(new DB.DistValue(dist, temp));
                        }
                    }
                }
                return values;
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
                return null;
            }
        }

        protected override void ReadData(AstroDevice device)
        {
            using (var master = ComplexReader.CreateMorbusMaster(device.Info, true))
            {
                device.IsFaulted = false;
                double? min = null;
                double offset = 0;
                uint? overrideAverages = null;

                // Only the first segment of this device whose settings have a positive
                // OverrideAverages is used; otherwise averages come from GetNumberOfAverages.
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

                device.State = GetDeviceState(master, device);
                if (device.State != AstroDeviceState.Ready)
                {
                    return;
                }

                CheckChannelsEnabledChannel(master, device, _objects
                    .SelectMany(o => o.Segments)
                    .Where(s => s.DeviceId == device.Info.Id)
                    .Select(s => s.Channel)
                    .ToArray(), overrideAverages);

                var overall = new ChannelDataCollection();
                var overallPure = new ChannelDataCollection();
                foreach (var st in _objects.SelectMany(o => o.Segments)
                    .Where(s => s.DeviceId == device.Info.Id)
                    .GroupBy(s => s.Channel).OrderBy(s => s.Key))
                {
                    // Both restart for each channel, so offsets build up only across that
                    // channel's own segments.
                    min = null;
                    offset = 0;
                    var values = new List<DB.DistValue>();
                    // Enable Channel
                    if (!EnableChannel(master, device, st.Key))
                    {
                        continue;
                    }
                    var info = device.GetTemperatureInfo(st.Key);
                    double max = double.MinValue;
                    // Segments run in ascending Min order and each adds its Offset to the running
                    // total, so the third segment is read with the sum of the first three offsets.
                    foreach (var segment in st.OrderBy(g => g.Min))
                    {
                        // Cleared first, so a segment whose read returns nothing ends with no cut.
                        segment.TemperatureInfo.SegmentCut = null;
                        offset += segment.Offset;
                        var segVal = ReadRange(master, device, st.Key, segment, offset, out var segMin, false);
                        if (segMin.HasValue)
                        {
                            if (min.HasValue)
                            {
                                min = Math.Min(min.Value, segMin.Value);
                            }
                            else
                            {
                                min = segMin.Value;
                            }
                        }
                        if (segVal != null && segVal.Count != 0)
                        {
                            segment.TemperatureInfo.Temperature = segVal;
                            segment.TemperatureInfo.SegmentCut = segMin;
                            // values shares its DistValue objects with each segment's Temperature
                            // list, so the in-place shape correction below also changes the
                            // per-segment values saved afterwards.
                            values.AddRange(segVal);
                        }
                    }

                    if (info != null)
                    {
                        if (ServerVariables.Factory.CanUseShapeCorrector())
                        {
                            PostProcessValues(values);
                        }
                        SetTemperatureInfo(info, values, min);

                        foreach (var segment in st.OrderBy(g => g.Min))
                        {
                            // Failures for one segment, including its database insert, are
                            // swallowed so the remaining segments still run.
                            try
                            {
                                if (segment.TemperatureInfo.Temperature == null)
                                    continue;
                                var temp = segment.TemperatureInfo.Temperature.Where(v => v.Value > NULL_TEMPERATURE);
                                if (temp.Any())
                                {
                                    max = Math.Max(max, temp.Max(f => f.Value));
                                }
                                SetTemperatureInfo(segment.TemperatureInfo, segment.TemperatureInfo.Temperature, segment.TemperatureInfo.SegmentCut);
                                SqlCommands.InsertDistValues(
                                    segment.TemperatureInfo.Temperature,
                                    segment.Id,
                                    DateTime.Now,
                                    1);
                            }
                            catch { }
                        }

                        // If no segment has a reading above NULL_TEMPERATURE, max is still
                        // MinValue and is reported as NaN.
                        if (max == double.MinValue)
                        {
                            max = double.NaN;
                        }
                        info.MaxUnconverted = max;
                        var rfm = ReadRfm(master, device, st.Key);
                        // Temperature and Reflectogram are replaced together and only when the
                        // reflectogram is non-empty; otherwise both keep the previous pass's data.
                        if (rfm != null && rfm.Count > 0)
                        {
                            info.Temperature = values;
                            info.Reflectogram = rfm;
                        }
                    }
                }

                // Runs once after all channels; IsBlank is then cleared to mark a completed pass.
                EndEnableChannel(master, device);
                device.IsBlank = false;
            }
        }

        /// <summary>
        /// Fits the corrector to the configured line and curve ranges. It then changes in place
        /// only values above NULL_TEMPERATURE whose distance lies strictly inside the curve range.
        /// If either range has no valid points, the constructor throws, the error is logged, and
        /// values stay unchanged.
        /// </summary>
        private bool PostProcessValues(List<JalvaRel.Server.DB.DistValue> values)
        {
            try
            {
                var converted = new THMShapeCprrector(values,
                    new THMShapeCprrector.Range(ServerVariables.Factory.ShapeCorrectorX0, ServerVariables.Factory.ShapeCorrectorX1),
                    new THMShapeCprrector.Range(ServerVariables.Factory.ShapeCorrectorX2, ServerVariables.Factory.ShapeCorrectorX3),
                    ServerVariables.Factory.ShapeCorrectorPow);
                foreach (var value in values)
                {
                    if (value.Value <= NULL_TEMPERATURE)
                        continue;
                    if (!converted.Curve.IsFits(value.Distance))
                        continue;
                    value.Value = converted.GetY(value.Distance, value.Value);
                }
                return true;
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
                return false;
            }
        }

        /// <summary>
        /// Uses the last stored value found for this UniqueId with argument 2. It falls back to the
        /// base count when none exists or when the lookup or conversion fails.
        /// </summary>
        protected override uint GetNumberOfAverages(AstroDevice device)
        {
            try
            {
                var val = SqlCommands.GetLastValue((int)device.Info.UniqueId, 2, out string time);
                if (val == null)
                {
                    return base.GetNumberOfAverages(device);
                }
                return Convert.ToUInt32(val.Value);
            }
            catch
            {
                return base.GetNumberOfAverages(device);
            }
        }

        /// <summary>
        /// Holding register 3 is cast straight to AstroDeviceState; an empty reply or any exception
        /// counts as Fault.
        /// </summary>
        protected override AstroDeviceState GetDeviceState(ModbusMaster master, AstroDevice device)
        {
            try
            {
                var result = master.ReadHoldingRegisters(device.Info.Address, 3, 1);
                if (result.Length > 0)
                {
                    return (AstroDeviceState)result[0];
                }
                return AstroDeviceState.Fault;
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
                return AstroDeviceState.Fault;
            }
        }
    }
}
