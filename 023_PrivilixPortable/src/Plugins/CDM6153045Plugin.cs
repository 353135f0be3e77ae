/*
 * Adapts CDM-6/15/30/45 measurements and live devices to the generic browser. It declares which
 * actions the device supports and picks blocks out of a stored measurement by numeric type. The
 * type-0 parameter block is turned into signals, enabled-channel lists and named header values.
 * ParseConfig reads a settings block, of type above 65535, to refresh the folder's channel names
 * and per-channel location trees, saving each only when something changed. LoadTextLogs reads the
 * device's event log over Modbus, choosing each entry by writing its index before reading it.
 */
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;

using JalvaRel.IO;
using JalvaRel.Location;

using JalvaRel.Server.Diagnostic.Tools;

using Privilix.Portable.DataModel;

using Modbus.Device;

using System;
using System.Linq;
using System.Collections.Generic;

namespace Privilix.Portable.Plugins
{
    public class CDM6153045Plugin : GisDMBrowser, IConfigParser, IDeviceMeasureBrowser, IChannelSwitchBrowser
    {
        public override string DeviceType => "CDM-6/15/30/45";

        /// <summary>
        /// Lists the actions this device explicitly allows or refuses; any other action falls back
        /// to the base browser's answer.
        /// </summary>
        public override bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.MOnline:
                case DeviceAction.CPDLocation:
                case DeviceAction.ChannelSwitchOnSingleMeasurement:
                case DeviceAction.FolderJoinCDM:
                case DeviceAction.LoadingLogs:
                    return true;
                case DeviceAction.BaseRfm:
                case DeviceAction.OnlineTest:
                    return false;
                default:
                    return base.SupportsAction(mode);
            }
        }
        protected override int MaxChannelNumber => 45;

        /// <summary>
        /// Wraps only blocks of type 8 or 16, with their raw data and type, for the base browser's
        /// extra-block handling; a measurement with neither gives an empty list.
        /// </summary>
        protected override List<SignalHandlerDataBlock> GetOtherBlocks(DeviceMeasurement measurement)
        {
            return measurement.Blocks
                .Where(b => b.Type == 8 || b.Type == 16)
                .Select(b => new SignalHandlerDataBlock(b.GetData(), b.Type))
                .ToList();
        }
        /// <summary>
        /// A measurement is shown only if it has both a type-0 parameter block and at least one
        /// block of another type, so a header alone is not enough.
        /// </summary>
        protected override bool CanShowMeasurement(DeviceMeasurement measurement)
        {
            return measurement.Blocks.Any(b => b.Type == 0) && measurement.Blocks.Any(b => b.Type != 0);
        }

        /// <summary>
        /// Trends may mix measurements of the same type, and also HF with HFTDR in either order;
        /// every other pairing is refused.
        /// </summary>
        public override bool MeasureTypesTrendCompatible(MeasureType x, MeasureType y)
        {
            if (x != y)
                if (x != MeasureType.HF || y != MeasureType.HFTDR)
                    if (x != MeasureType.HFTDR || y != MeasureType.HF)
                        return false;
            return true;
        }

        /// <summary>
        /// Only IPdDevice&lt;IComplexPulse&gt; is produced; any other requested type gives
        /// default(T).
        /// </summary>
        public override T GetData<T>(DeviceMeasurement measurement)
        {
            if (typeof(T) == typeof(IPdDevice<IComplexPulse>))
            {
                var baseRfmParameterBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
                var pulseBlocks = measurement.Blocks.Where(b => b.Type == PulseBlockType).Select(b => b.GetData()).ToList();
                var sourceBlock = measurement.Blocks.FirstOrDefault(b => b.Type == SourceBlockType);
                var matrixBlock = measurement.Blocks.Where(b => b.Type == MatrixBlockType).Select(b => b.GetData()).FirstOrDefault();
                // Without a type-0 parameter block no signals can be built, so default(T) is
                // returned even if pulse or matrix blocks exist.
                if (baseRfmParameterBlock == null) return default(T);

                var result = this.GetSignals(DeviceType, baseRfmParameterBlock.GetData(), pulseBlocks, null, sourceBlock?.GetData(), matrixBlock, measurement, null);
                // A built result whose device id fails MeasureTransferChecker for this device type
                // is discarded and default(T) returned.
                if (result != null && !MeasureTransferChecker.IsValid(DeviceType, result.Attributes.DeviceId))
                    return default(T);
                // The detour through object lets the concrete result be cast to the generic T
                // already checked above.
                return (T)(object)result;
            }
            else
                return default(T);
        }
        /// <summary>
        /// Returns the zero-based indexes of channels whose On flag equals 1 in the header's
        /// parameter table; for example On values 1,0,1 give [0, 2].
        /// </summary>
        public override List<uint> GetActualEnabledChannels(MeasureInfo info)
        {
            try
            {
                var baseRfmParameterBlock = info.LoadHeader().Blocks.FirstOrDefault(b => b.Type == 0);

                if (baseRfmParameterBlock != null)
                {
                    var result = new List<uint>();

                    var param = baseRfmParameterBlock.GetData().Deserialize<stParameters>();

                    for (byte cn = 0; cn < param.PDParameters.PDTableParam.Length; cn++)
                    {
                        if (param.PDParameters.PDTableParam[cn].On == 1)
                        {
                            result.Add(cn);
                        }
                    }

                    return result;
                }
                // Null, not an empty list, means the header had no type-0 block; any exception
                // while loading or deserializing also yields null.
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds named per-channel values plus temperature and humidity from the type-0 block;
        /// with no such block, a block of type 65535 or above only marks the result as Settings.
        /// </summary>
        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var result = new MeasureHeaderParameters();

            var headerBlock = measurement.Blocks
                .FirstOrDefault(b => b.Type == 0);

            if (headerBlock != null)
            {
                var data = headerBlock.GetData();

                var param = data.Deserialize<stParameters>();

                // A parameter block that reports RFM data classifies the measurement as HFTDR,
                // otherwise as plain HF.
                if (param.HasRfm())
                {
                    result.MeasureType = MeasureType.HFTDR;
                }
                else
                {
                    result.MeasureType = MeasureType.HF;
                }

                var activeChannels = new List<ushort>();
                for (byte cn = 0; cn < param.PDParameters.PDTableParam.Length; cn++)
                {
                    // Channel labels are one-based: table index 0 becomes the Channel resource
                    // text followed by 1.
                    var channelName = string.Format("{0} {1}", Properties.Resources.Channel, cn + 1);

                    if (param.PDParameters.PDTableParam[cn].On == 1)
                    {
                        activeChannels.Add(cn);

                        result.Parameters.Add(new NamedParameter(0, Properties.Resources.PDIHF, param.PDParameters.PDTableParam[cn].PDI, time, channelName, NamedParameterUnit.Power, cn));
                        // Charge is the stored millivolt value in volts times channel sensitivity:
                        // Q02mV 250 with sensitivity 2 gives 0.25 V, then 0.5 nC.
                        result.Parameters.Add(new NamedParameter(1, Properties.Resources.Q02HF, param.PDParameters.PDTableParam[cn].Q02mV / 1000.0 * param.PDParameters.PDTableParam[cn].ChannelSensitivity, time, channelName, NamedParameterUnit.Nanoculons, cn));
                        result.Parameters.Add(new NamedParameter(2, Properties.Resources.Q02HFV, param.PDParameters.PDTableParam[cn].Q02mV / 1000.0, time, channelName, NamedParameterUnit.Volts, cn));

                        // Trend values are stored in hundredths per year, so a raw 150 becomes
                        // 1.5.
                        result.Parameters.Add(new NamedParameter(500, Properties.Resources.PDITrend, param.PDParameters.PDTableParam[cn].PDI_t * 0.01, time, channelName, NamedParameterUnit.TrendYear, cn));
                        result.Parameters.Add(new NamedParameter(501, Properties.Resources.Q02Trend, param.PDParameters.PDTableParam[cn].Q02_t * 0.01, time, channelName, NamedParameterUnit.TrendYear, cn));
                        result.Parameters.Add(new NamedParameter(600, Properties.Resources.PdiJump, param.PDParameters.PDTableParam[cn].PDI_j, time, channelName, NamedParameterUnit.Percent, cn));
                        result.Parameters.Add(new NamedParameter(601, Properties.Resources.AmpJump, param.PDParameters.PDTableParam[cn].Q02_j, time, channelName, NamedParameterUnit.Percent, cn));

                        // The pulse count is the sum of positive and negative pulse totals.
                        result.Parameters.Add(new NamedParameter(701, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulseCount, param.PDParameters.PDTableParam[cn].SumPDPlus + param.PDParameters.PDTableParam[cn].SumPDMinus, time, channelName, NamedParameterUnit.None, cn));

                        // TDRExists is always written for an enabled channel, as 1 when it has TDR
                        // blocks and 0 otherwise.
                        if (param.PDParameters.PDTableParam[cn].On > 0 && param.PDParameters.PDTableParam[cn].TDRBlocks > 0)
                        {
                            result.Parameters.Add(new NamedParameter(1601, Properties.Resources.TDRExists, 1, time, channelName, NamedParameterUnit.None, cn));
                        }
                        else
                        {
                            result.Parameters.Add(new NamedParameter(1601, Properties.Resources.TDRExists, 0, time, channelName, NamedParameterUnit.None, cn));
                        }
                    }
                }

                // The stored temperature is offset by 70: a raw 95 gives 25 °C; it is kept only
                // strictly between -70 and 180.
                double temperature = param.Temperature[0] - 70;
                if (temperature > -70 && temperature < 180)
                {
                    result.Parameters.Add(new NamedParameter(2001, Properties.Resources.Temperature, temperature, time, Properties.Resources.Misc, NamedParameterUnit.Celsius));
                }
                // Humidity is reported only in the range 1 to 100 percent; 0 or larger values are
                // dropped.
                if (param.Humidity[0] > 0 && param.Humidity[0] <= 100)
                {
                    result.Parameters.Add(new NamedParameter(2002, Properties.Resources.Humidity, param.Humidity[0], time, Properties.Resources.Misc, NamedParameterUnit.Percent));
                }
                result.EnabledChannels = activeChannels.ToArray();
            }
            else if (measurement.Blocks.Any(b => b.Type >= 65535))
            {
                result.MeasureType = MeasureType.Settings;
            }

            return result;
        }
        /// <summary>
        /// Trims NUL characters from both ends and keeps the first NUL-separated piece:
        /// "ab\0\0cd\0" gives "ab"; an all-NUL or empty string gives string.Empty.
        /// </summary>
        public static string FromZeroTerminated(string text)
        {
            text = text.Trim('\0');

            var result = text.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            return result.Any() ? result[0] : string.Empty;
        }

        /// <summary>
        /// When no measurement is passed it is loaded from info; a measurement without a block of
        /// type above 65535 leaves the folder untouched.
        /// </summary>
        public virtual void ParseConfig(DeviceFolder rootFolder, MeasureInfo info, DeviceMeasurement measurement)
        {
            if (measurement == null) measurement = DeviceMeasurement.Load(info);
            var baseRfmParameterBlock = measurement.Blocks.FirstOrDefault(b => b.Type > 65535);
            if (baseRfmParameterBlock == null) return;

            var setup = baseRfmParameterBlock.GetData().Deserialize<stSetup>();

            // A folder without saved names starts from an empty collection, so channel entries can
            // always be added.
            var names = rootFolder.GetChannelNames() ?? new ChannelNameCollection();

            // The static database root must point at this folder before Load, and it also governs
            // where Save writes.
            LocationShematicDatabase.Root = rootFolder.GetFullPath();
            var locs = LocationShematicDatabase.Load();
            // Cable names in the scheme are single-byte text decoded with code page 1251.
            var encoding = System.Text.Encoding.GetEncoding(1251);
            bool locsModified = false;
            bool namesModified = false;
            for (uint i = 0; i < setup.PDSetupInfo.ChannelSetup.Length; i++)
            {
                // Disabled channels get neither a name entry nor a location entry.
                if (setup.PDSetupInfo.ChannelSetup[i].On == 0) continue;
                var channel = i;

                var name = names.Items.FirstOrDefault(j => j.Index == channel);
                if (name == null)
                {
                    name = new ChannelName { Index = channel };
                    names.Items.Add(name);
                }

                // SchemeElement is one-based, with 0 meaning no element: a value of 3 reads
                // Elements[2].
                if (setup.PDSetupInfo.ChannelSetup[i].SchemeElement != 0)
                {
                    name.Name = FromZeroTerminated(encoding.GetString(setup.Scheme.Elements[setup.PDSetupInfo.ChannelSetup[i].SchemeElement - 1].cablename));
                    // Only scheme names set this flag, so name entries added for channels without
                    // a scheme element are written only if another channel sets it.
                    namesModified = true;
                }

                // Channels that save TDR get a location entry, created when no database or no
                // entry keyed by exactly this one channel exists.
                if (setup.PDSetupInfo.ChannelSetup[i].SaveTDR > 0)
                {
                    if (locs == null) locs = new LocationTreeWrappeerCollection();
                    locsModified = true;

                    var loc = locs.Items.FirstOrDefault(j => j.ChannelKey != null && j.ChannelKey.SequenceEqual(new[] { channel }));
                    if (loc == null)
                    {
                        loc = new LocationTreeWrappeer
                        {
                            ChannelKey = new[] { channel },
                        };
                        locs.Items.Add(loc);
                    }

                    // Velocity of propagation is the stored Ku divided by 1000: Ku 170 gives 0.17,
                    // which also becomes the tree's scaling factor.
                    loc.VOP = setup.PDSetupInfo.ChannelSetup[i].CableParameters.Ku / 1000.0;
                    var tree = new List<JalvaRel.Location.SensorDefinition>
                    {
                        new JalvaRel.Location.SensorDefinition()
                        {
                            Channel = channel,
                            IsEnabled = true,
                            Key = "SENSOR",
                        },
                    };
                    // Any existing tree is replaced by a default one with a single enabled sensor
                    // on this channel, spanning the configured cable length.
                    loc.Tree = LocationTree.Default(
                        definitions: tree,
                        length: setup.PDSetupInfo.ChannelSetup[i].CableParameters.CableLenth
                        );
                    loc.Tree.Factor = loc.VOP;
                }
            }

            // Nothing is written unless at least one enabled channel set the matching flag.
            if (locs != null && locsModified)
            {
                LocationShematicDatabase.Save(locs);
            }
            if (names != null && namesModified)
            {
                rootFolder.SetChannelNames(names);
            }
        }

        /// <summary>
        /// Returns a header line with device type, version and serial, followed by one line per
        /// stored log entry.
        /// </summary>
        public override string LoadTextLogs(IDeviceConnection connection)
        {
            // Flattens 16-bit registers into bytes in BitConverter order, low byte first on
            // little-endian machines, so the block can be deserialized as a struct.
            byte[] Invert(ushort[] source)
            {
                var list = new List<byte>();
                for (int i = 0; i < source.Length; i++)
                {
                    var bytes = BitConverter.GetBytes(source[i]);

                    list.Add(bytes[0]);
                    list.Add(bytes[1]);
                }
                return list.ToArray();
            }
            using (var master = connection.ValdConnection.CreateModbusMaster())
            {
                var ver = SettingsManager.F71(connection, master, "VER ?;");
                var serial = SettingsManager.F71(connection, master, "SERIAL ?;");

                // Register 1718 holds the number of stored log entries; a count of 0 yields only
                // the header line.
                var data = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 1718, 1);
                var builder = new System.Text.StringBuilder();
                builder.AppendLine($@"Device type: {connection.DeviceType}; Version: {ver} S/N: {serial}");

                // Entries are numbered from 1; register 1717 must be written with the index before
                // each read so the device exposes that entry at register 1800.
                for (ushort i = 1; i <= data[0]; i++)
                {
                    master.WriteSingleRegister(connection.ValdConnection.ModbusAddress, 1717, i);
                    // Reads Size/2 + 1 registers so an odd byte size is still covered: Size 9
                    // reads 5 registers, giving 10 bytes.
                    var log = Invert(master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, 1800, (ushort)(JalvaRel.Data.CDMv2.stCdmLog.Size / 2 + 1))).Deserialize<JalvaRel.Data.CDMv2.stCdmLog>();

                    var text = $@"First Event: {log.TimeFirstText()}; Last Event: {log.TimeLastText()}; Repeat Count: {log.EventCount}; Event code: {log.Code}";
                    // Known event codes get their name appended in parentheses; unknown codes
                    // appear as the number alone.
                    if (JalvaRel.Data.CDMv2.stCdmLog.ErrorCodes.TryGetValue(log.Code, out string codename))
                    {
                        text += $" ({codename})";
                    }
                    builder.AppendLine(text);
                }
                return builder.ToString();
            }
        }
    }
}
