/*
 * Browses measurements from "GIS-DM" devices: it checks whether a downloaded measurement holds
 * data, turns the header block into named per-channel parameters, and builds pulse data from the
 * signal blocks. It also shows runtime recordings and reads the device's text event log over
 * Modbus. Runtime display runs on a background task that loads the channel matrix from the
 * recording file, converts the file first when needed, applies any stored custom phase shift and
 * marshals every UI change through the parent control's Dispatcher. The runtime methods pass a
 * `PdWrapper` along as shared state: ShowRuntime creates it synchronously before loading and fills
 * it asynchronously afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using Privilix.Portable.DataModel;
using JalvaRel.IO;
using System.Windows;
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Data;
using System.Windows.Media;
using Privilix.Portable.Properties;
using JalvaRel.CommonControlos;
using CircularGauge.Core;
using CircularGauge.Core.TickMarkCaptions;
using System.Windows.Media.Effects;
using JalvaRel.Data.IXVANOR;
using JalvaRel.CommonObjects;
using Modbus.Device;
using NativeWifi;
using System.Threading;
using Modbus;
using Modbus.Message;
using JalvaRel.Server.DB;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using JalvaRel.Configuration;
using netExtensionLib.Xml;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using DoubleCollection = Privilix.Portable.DataModel.DoubleCollection;

namespace Privilix.Portable.Plugins
{
    public class GisDMBrowser : BaseParamFeedbackPDAdd, IRuntimeBrowser, IDeviceMeasureBrowser, IDeviceLogLoader
    {
        #region Implementation of IDeviceBrowser

        /// <summary>
        /// Used as the key for MeasureTransferChecker.IsValid and passed on to GetSignals and
        /// AppendPulses, so it must match the type those expect.
        /// </summary>
        public override string DeviceType { get { return "GIS-DM"; } }

        /// <summary>
        /// A measurement with header or settings blocks but no MeasureData block also counts as
        /// empty.
        /// </summary>
        public override bool IsEmpty(DeviceMeasurement measurement)
        {
            if (measurement == null)
                return true;
            if (!measurement.Blocks.Any(b => b.Type == (int)DeviceBlockTypes.MeasureData))
                return true;
            return false;
        }

        /// <summary>
        /// Makes up to six attempts and stops at the first reply with a non-empty CustomDataArray.
        /// A thrown call waits 200 ms before the next try, but an empty reply retries at once.
        /// After six failures the method returns without raising anything.
        /// </summary>
        public async Task ClearInvalidDatasets(IDeviceConnection device, DateTime time, Modbus.Device.ModbusMaster master)
        {
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    var command = ClockSync.ClearDatasetsAfterCommand(time.AddMinutes(5));
                    // The blocking Modbus call runs on the thread pool, and the command is sent as
                    // ASCII bytes to the device's Modbus address.
                    var result = await Task.Run(() => master.UserStrFunctionCode(device.ValdConnection.ModbusAddress, Encoding.ASCII.GetBytes(command)));
                    if (result?.CustomDataArray != null && result != null && result.CustomDataArray.Length > 0)
                        break;
                }
                catch
                {
                    Thread.Sleep(200);
                }
            }
        }

        public override IDeviceSingleProgress GetSingleProgressHandler()
        {
            return new GisDmSingleProgressSingle();
        }

        /// <summary>
        /// Without a header block, the result is Settings if any block type is Text_SNTP or higher,
        /// and otherwise keeps the default type. A header whose device ID fails the transfer check
        /// yields MeasureType.None with no parameters.
        /// </summary>
        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var res = new MeasureHeaderParameters();
            var headerBlock = measurement.Blocks.FirstOrDefault(b => b.Type == (int)DeviceBlockTypes.Header);
            if (headerBlock != null)
            {
                int hfIndex = 0;
                int uhfIndex = 0;
                var header = headerBlock.GetData().Deserialize<stParameters>();
                if (!MeasureTransferChecker.IsValid(DeviceType, header.DeviceID))
                    return new MeasureHeaderParameters { MeasureType = MeasureType.None };
                res.IsTriggeredByWatch = header.MeasurementTriggerType == (byte)MeasurementTriggerType.Timer;
                var enabled = new List<ushort>();
                // Bit i of the Channels mask enables channel i. For example, a mask of 0b000101
                // enables channels 0 and 2, which are labelled "Channel 1" and "Channel 3".
                for (byte i = 0; i < 6; i++)
                {
                    var chenName = $"{Resources.Channel} {i + 1}";
                    if (((header.PDParameters.Channels) & (UInt64)(1 << i)) > 0)
                    {
                        enabled.Add(i);
                        var chenHeader = header.PDParameters.Param[i];
                        // Channels 0–2 divide by StopRead1 and channels 3–5 by StopRead2, each
                        // scaled by 0.001. Example: SumPDAmpl 500 with StopRead1 2000 gives 500 /
                        // 2 = 250, rounded to two decimals.
                        var ppsValue = chenHeader.SumPDAmpl / (i < 3 ? header.PDParameters.StopRead1 * 0.001 : header.PDParameters.StopRead2 * 0.001);
                        res.Parameters.Add(new NamedParameter((int)ParameterNames.Pps, Properties.Resources.PPS, Math.Round(ppsValue, 2), time, chenName, NamedParameterUnit.None, i));
                        // HF values are stored scaled. PDI is in tenths, so 125 becomes 12.5.
                        // Q02mV divided by 1000 gives volts, and multiplying by ChannelSensitivity
                        // gives charge. Trends are in hundredths, and jumps are used as stored.
                        if (chenHeader.PDSource == (byte)PDSourceTypes.HF)
                        {
                            hfIndex++;
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_PDI, Resources.PDIHF, chenHeader.PDI / 10d, time, chenName, NamedParameterUnit.Power, i));
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_Q02, Resources.Q02HF, chenHeader.Q02mV / 1000d * chenHeader.ChannelSensitivity, time, chenName, NamedParameterUnit.Nanoculons, i));
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_Q02_mV, Resources.Q02HFV, chenHeader.Q02mV / 1000d, time, chenName, NamedParameterUnit.Volts, i));

                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_PDI_Trend, Properties.Resources.PDITrend, chenHeader.PDI_t * 0.01, time, chenName, NamedParameterUnit.TrendYear, i));
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_Q02_Trend, Properties.Resources.Q02Trend, chenHeader.Q02_t * 0.01, time, chenName, NamedParameterUnit.TrendYear, i));

                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_PDI_Jump, Properties.Resources.PdiJump, chenHeader.PDI_j, time, chenName, NamedParameterUnit.Percent, i));
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_Q02_Jump, Properties.Resources.AmpJump, chenHeader.Q02_j, time, chenName, NamedParameterUnit.Percent, i));
                        }
                        else
                        {
                            // Any source other than HF is treated as UHF, with Energy and Q02mV
                            // taken raw. The trend and jump parameters reuse the HF parameter ids
                            // and differ only in label, so consumers cannot tell the source from
                            // the id alone.
                            uhfIndex++;
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.UHF_PDI, Properties.Resources.PDIUHF, chenHeader.Energy, time, chenName, NamedParameterUnit.Energy, i));
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.UHF_Q02, Properties.Resources.Q02UHF, chenHeader.Q02mV, time, chenName, NamedParameterUnit.dBm, i));

                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_PDI_Trend, Properties.Resources.PDITrendUHF, chenHeader.PDI_t * 0.01, time, chenName, NamedParameterUnit.TrendYear, i));
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_Q02_Trend, Properties.Resources.Q02Trend, chenHeader.Q02_t * 0.01, time, chenName, NamedParameterUnit.TrendYear, i));

                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_PDI_Jump, Properties.Resources.EnergyJump, chenHeader.PDI_j, time, chenName, NamedParameterUnit.Percent, i));
                            res.Parameters.Add(new NamedParameter((int)ParameterNames.HF_Q02_Jump, Properties.Resources.AmpJump, chenHeader.Q02_j, time, chenName, NamedParameterUnit.Percent, i));
                        }
                    }
                }
                res.EnabledChannels = enabled.ToArray();
                // Raw temperatures carry a +70 offset, so raw 95 means 25 °C. Sensor 6 is
                // preferred, and sensor 0 is used when that value falls outside the open range
                // (-70, 180). A value is added only if the chosen one is inside that range, and
                // -32768 stands in the channel slot for non-channel values.
                var temp = header.Temperature[6] - 70.0;
                if (temp <= -70.0 || temp >= 180.0)
                    temp = header.Temperature[0] - 70.0;
                if (temp > -70.0 && temp < 180.0)
                    res.Parameters.Add(new NamedParameter((int)ParameterNames.Temperature, Resources.Temperature,
                                temp,
                                time, Resources.Misc, NamedParameterUnit.Celsius, -32768));
                // Humidity is accepted only from 1 to 100, so a raw zero is dropped.
                if (header.Humidity[0] > 0 && header.Humidity[0] <= 100 )
                    res.Parameters.Add(new NamedParameter((int)ParameterNames.Humidity, Resources.Humidity,
                               header.Humidity[0],
                               time, Resources.Misc, NamedParameterUnit.Percent, -32768));

                // Having no enabled channels leaves both counters at zero, which also yields
                // HFUHF.
                if (hfIndex > 0 && uhfIndex == 0)
                    res.MeasureType = MeasureType.HF;
                else if (uhfIndex > 0 && hfIndex == 0)
                    res.MeasureType = MeasureType.UHF;
                else
                    res.MeasureType = MeasureType.HFUHF;
            }
            else if(measurement.Blocks.Any(b => b.Type >= (int)DeviceBlockTypes.Text_SNTP))
                res.MeasureType = MeasureType.Settings;
            return res;
        }

        /// <summary>
        /// Reads the CHANNELNAME attribute from the parent chain and keeps the first name seen for
        /// each index. A missing parent, an empty attribute, no items or any exception all give an
        /// empty dictionary, so callers never receive null.
        /// </summary>
        private static Dictionary<int, string> GetChannelNams(MeasureInfo measure)
        {
            try
            {
                if (measure.Parent == null)
                    return new Dictionary<int, string>();
                var data = measure.Parent.GetAttributeUp("CHANNELNAME");
                if (string.IsNullOrEmpty(data))
                    return new Dictionary<int, string>();
                var collection = data.StringDeserializeAs<ChannelNameCollection>();
                var res = new Dictionary<int, string>();
                foreach (var item in collection.Items)
                {
                    if (!res.ContainsKey((int)item.Index))
                        res.Add((int)item.Index, item.Name);
                }
                if (res.Count == 0)
                    return new Dictionary<int, string>();
                return res;
            }
            catch
            {
                return new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Only IPdDevice&lt;IComplexPulse&gt; is supported, and any other T returns default. It
        /// needs a header plus either a MeasureData block or a PpsUHF block. Only the first PpsHF
        /// and PpsUHF blocks are used, and a result whose device ID fails the transfer check is
        /// discarded.
        /// </summary>
        public override T GetData<T>(DeviceMeasurement measurement)
        {
            if(typeof (T) == typeof (IPdDevice<IComplexPulse>))
            {
                var header = measurement.Blocks.FirstOrDefault(b => b.Type == (int)DeviceBlockTypes.Header);
                var signals = measurement.Blocks.Where(b => b.Type == (int) DeviceBlockTypes.MeasureData).Select(b => b.GetData()).ToList();
                var pps_Hf = measurement.Blocks.FirstOrDefault(b => b.Type == (int)DeviceBlockTypes.PpsHF);
                var pps_Uhf = measurement.Blocks.Where(b => b.Type == (int) DeviceBlockTypes.PpsUHF).Select(b => b.GetData()).FirstOrDefault();
                if (header == null || (signals.Count == 0 && pps_Uhf == null))
                    return default(T);
                var res = GetSignals(DeviceType, header.GetData(), signals,
                                        pps: pps_Hf?.GetData(), ppscontinuous: pps_Uhf, measurement: measurement,
                                        progress: null);
                if(res != null && !MeasureTransferChecker.IsValid(DeviceType, res.Attributes.DeviceId))
                    return default(T);
                return (T)(object)res;
            }
            else
                return default(T);
        }

        /// <summary>
        /// Disposes the current content when it is IDisposable and then clears it. Any exception is
        /// swallowed so that UI teardown never stops the caller.
        /// </summary>
        static void DisposeContent(ContentControl parent)
        {
            try
            {
                if (parent == null)
                    return;
                if (parent.Content is IDisposable)
                    ((IDisposable)parent.Content).Dispose();
                parent.Content = null;
            }
            catch
            { }
        }

        #region IRuntimeBrowser

        /// <summary>
        /// Only a changed runtime measurement with no delay value takes the background path. Every
        /// other case goes to the base browser.
        /// </summary>
        public override void AddMeasurement(ContentControl parent, MeasureInfo measurement, bool change, bool join, bool? delay)
        {
            if (measurement.Attribute == MeasureAttribute.Runtime && change && !delay.HasValue)
            {
                // The tuple carries both arguments through the object state parameter, and
                // ShowRuntime later returns to the UI thread through the Dispatcher.
                Task.Factory.StartNew(ShowRuntimeAsync, new Tuple<ContentControl, MeasureInfo>(parent, measurement));
                return;
            }
            base.AddMeasurement(parent, measurement, change, join, delay);
        }

        private void ShowRuntimeAsync(object state)
        {
            var tuple = state as Tuple<ContentControl, MeasureInfo>;
            if (tuple == null)
                return;
            ShowRuntime(tuple.Item1, tuple.Item2);
        }
        /// <summary>
        /// Matrices with any channel number above this value force a file conversion before
        /// display.
        /// </summary>
        protected virtual int MaxChannelNumber
        {
            get { return 5; }
        }

        /// <summary>
        /// Exceptions raised during configuration, loading or conversion are caught at the bottom
        /// and replace the content with a void block showing the message.
        /// </summary>
        public void ShowRuntime(ContentControl parent, MeasureInfo info)
        {
            try
            {
                PdSettingsManager.Configure();
                PdSettingsManager.ConfigureEquipment(info.Parent);

                // Invoke is synchronous, so the wrapper exists and is marked busy before loading
                // begins. Errors inside this step are swallowed, so loading continues even if the
                // wrapper setup fails.
                parent.Dispatcher.Invoke(new Action<ContentControl>(
                    c =>
                    {
                        try
                        {
                            var d = c.Content as PdWrapper;
                            if (d == null)
                            {
                                DisposeContent(c);
                                d = new PdWrapper();
                                c.Content = d;
                            }
                            d.IsBusy = true;
                            d.CanSaveShift = true;
                            d.DisableAllButMatrix();
                        }
                        catch
                        {                        
                        }
                    }),
                                    parent);
                bool convertNeeded;
                var matrix = LoadMatrix(info, out convertNeeded);
                // Conversion runs when the file reports it is needed or when a channel exceeds
                // MaxChannelNumber, and the matrix is then reloaded. If the file still needs
                // conversion, the reload returns null and the void block below is shown.
                if (convertNeeded || (matrix != null && matrix.Any(c => c.Channel > MaxChannelNumber)))
                {
                    using (var player = new RuntimePlayer(info.FileName, false))
                        player.Convert(MaxChannelNumber);
                    matrix = LoadMatrix(info, out convertNeeded);
                }
                // Also catches a matrix whose entries all have no items.
                if (matrix == null || !matrix.SelectMany(m => m.Items).Any())
                {
                    parent.Dispatcher.BeginInvoke(new Action<ContentControl>(
                        c =>
                        {
                            DisposeContent(c);
                            AddVoidBlock(c, null);
                        }), parent);
                    return;
                }
                // Creates one channel per matrix entry, keyed by its channel number. The
                // collection's base PhaseShift comes from ShiftAdditional, which SetShift later
                // offsets against.
                var result = new PdChannelCollection<IComplexPulse>() { PhaseShift = matrix.ShiftAdditional };
                foreach (var m in matrix)
                    result.Add(m.Channel, new PdChannel<IComplexPulse>(m.Channel, result) { IsHF = m.IsHf, IsEnabled = m.IsEnabled });
                result.Matrix.Frequency = matrix.Frequency;
                foreach (var m in matrix)
                    result.Matrix.Add(m);
                // Without a stored custom shift, the channel shifts stay as loaded from the file.
                var shift = GetShift(info);
                if (shift != null)
                {
                    SetShift(shift.Value, result);
                }

                parent.Dispatcher.BeginInvoke(new Action<ContentControl, IPdDevice<IComplexPulse>, MeasureInfo>(
                    (c, d, i) =>
                        {
                            // The handler reads parent.Content again, so if the content is no
                            // longer a PdWrapper by then, the update is dropped.
                            var p = parent.Content as PdWrapper;
                            if (p == null)
                                return;

                            p.IsBusy = false;
                            ShowChannels(p);
                            p.AppendPulses(d, i.Time, DeviceType, null, GetChannelNams(i), false, true, null, true);
                        }),
                        parent, result, info);
            }
            catch (Exception p)
            {
                parent.Dispatcher.BeginInvoke(new Action<ContentControl, Exception>(
                    (c, e) =>
                        {
                            DisposeContent(c);
                            AddVoidBlock(c, e.Message);

                        }), parent, p);
            }
        }

        /// <summary>
        /// Looks in the CUSTOMPHASESHIFT collection for the entry whose Key equals the measurement
        /// time in ticks. It returns null when there is no collection or no matching entry.
        /// </summary>
        public static double? GetShift(MeasureInfo measure)
        {
            var doubles = measure.Parent.GetXmlAttributeAs<DoubleCollection>("CUSTOMPHASESHIFT");
            if (doubles == null)
                return null;
            var offset = doubles.Items.FirstOrDefault(i => i.Key == measure.Time.Ticks);
            if (offset == null)
                return null;
            return offset.Value;
        }

        /// <summary>
        /// Stores the custom shift and recomputes each matrix entry's ChannelShift from its current
        /// value.
        /// </summary>
        public static void SetShift(double shift, PdChannelCollection<IComplexPulse> result)
        {
            result.PhaseShiftCustom = shift;
            if (result.Matrix != null)
                foreach (var m in result.Matrix)
                {
                    // Example: ChannelShift 30, PhaseShift 10 and custom 40 give (360 − 30 + (10 −
                    // 40)) % 360 = 300. The next step then turns this into 360 − 300 = 60, which
                    // is 30 plus (40 − 10).
                    m.ChannelShift =
                        (360 - m.ChannelShift + (result.PhaseShift - shift)) % 360;
                    if (m.ChannelShift < 360)
                        m.ChannelShift = 360 - m.ChannelShift;
                }
        }

        /// <summary>
        /// Opens the recording with the flag set to true and returns null with convertNeeded set
        /// when the file needs conversion. The player is disposed on both paths.
        /// </summary>
        public static MatrixCollection LoadMatrix(MeasureInfo info, out bool convertNeeded)
        {
            convertNeeded = false;
            using (var player = new RuntimePlayer(info.FileName, true))
            {
                if (player.NeedConversion())
                {
                    convertNeeded = true;
                    return null;
                }
                return player.LoadMatrix();
            }
        }

        #endregion

        /// <summary>
        /// BaseRfm, LoadingLogs and OnlineTest are always supported, and every other action defers
        /// to the base browser.
        /// </summary>
        public override bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.BaseRfm:
                    return true;
                case DeviceAction.LoadingLogs:
                case DeviceAction.OnlineTest:
                    return true;
            }
            return base.SupportsAction(mode);
        }

        #endregion

        /// <summary>
        /// Uses one Modbus master throughout. It reads the version and serial number, writes a
        /// fixed start date and a 1 to the seven registers from 50000, and polls 50006 until the
        /// device reports 2. It then reads each log entry from first index to last. If polling
        /// never succeeds, only the header line is returned.
        /// </summary>
        public virtual string LoadTextLogs(IDeviceConnection connection)
        {
            // Swaps the two bytes of each register. On a little-endian host, 0x1234 becomes the
            // bytes 0x12 then 0x34, matching register byte order before deserialization.
            byte[] Invert(ushort[] source)
            {
                var tmp = new List<byte>();

                for (int i = 0; i < source.Length; i++)
                {
                    var data = BitConverter.GetBytes(source[i]);
                    tmp.Add(data[1]);
                    tmp.Add(data[0]);
                }
                return tmp.ToArray();
            }

            using (var master = connection.ValdConnection.CreateModbusMaster())
            {
                var version = SettingsManager.F71(connection, master, "VER ?;");
                var sn = SettingsManager.F71(connection, master, "SERIAL ?;");
                var mayDate = new DateTime(2015, 1, 1);
                master.WriteMultipleRegisters(connection.ValdConnection.ModbusAddress, 50000,
                    new ushort[]
                    {
                        (ushort)mayDate.Month,
                        (ushort) mayDate.Day,
                        (ushort)mayDate.Year,
                        (ushort)mayDate.Hour,
                        (ushort)mayDate.Minute,
                        (ushort)mayDate.Second,
                        1
                    });

                ushort[] logs = null;
                var succes = false;

                // Up to 300 polls spaced 100 ms apart allow roughly 30 seconds for the device to
                // prepare the log. Registers 50007 and 50008 give the first and last entry
                // indexes.
                for (int i = 0; i < 300; i++)
                {
                    logs = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 50006, 3);
                    if (logs.Length != 0 && logs[0] == 2)
                    {
                        succes = true;
                        break;
                    }
                    Thread.Sleep(100);
                }

                var builder = new StringBuilder();
                builder.AppendLine("Device type: " + connection.DeviceType + "; Version: " + version + " S/N: " + sn);
                if (succes)
                {
                    // The bounds are inclusive, and no entries are read if the first index exceeds
                    // the last.
                    for (var ind = logs[1]; ind <= logs[2]; ind++)
                    {
                        master.WriteSingleRegister(connection.ValdConnection.ModbusAddress, 50009, ind);
                        // Selects the entry by writing its index to 50009 and then reads Size/2 +
                        // 1 registers from 50011. For example, a Size of 21 reads 11 registers, or
                        // 22 bytes, which covers an odd byte count.
                        var log = Invert(master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 50011, (ushort)(stLogData.Size / 2 + 1))).Deserialize<stLogData>();
                        var message = $"ID: {log.LogID}; First Event: {log.Time}; Last Event: {log.LastTime}; Repeat Count: {log.RepeatCnt}; Event code: {log.LogCode}";
                        string code;
                        // A description is appended only for codes present in ErrorCodes, and
                        // unknown codes appear as the number alone.
                        if (stLogData.ErrorCodes.TryGetValue(log.LogCode, out code))
                            message += " (" + code + ")";
                        builder.AppendLine(message);
                    }
                }
                return builder.ToString();
            }
        }
    }
}
