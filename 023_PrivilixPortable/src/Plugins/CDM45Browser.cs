/*
 * Interprets CDM-45 measurement folders: it names which block types carry pulses and other signal
 * data, builds a pulse device object from them, and parses header and setup blocks. GetData feeds
 * the type 0 block and the type 3 pulse blocks into GetSignals. ParseHeader converts the type 0
 * block into per-channel NamedParameter values and enabled-channel indices. ParseConfig writes
 * channel names and location trees derived from the setup block back to the folder. CDM30Browser
 * derives from this class and reuses the static FromZeroTerminated helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalvaRel.Data;
using JalvaRel.Data.CDM45;
using JalvaRel.Location;
using Privilix.Portable.DataModel;
using Resources = Privilix.Portable.Properties.Resources;

namespace Privilix.Portable.Plugins
{
    public class CDM45Browser : BaseParamFeedbackPDAdd, IConfigParser, IDeviceMeasureBrowser, IChannelSwitchBrowser
    {
        public override string DeviceType { get { return "CDM-45"; } }

        public override IDeviceSingleProgress GetSingleProgressHandler()
        {
            return new CDMSingleProgress();
        }

        /// <summary>
        /// Blocks of types 6, 7, 8, 9 and 11 are each wrapped with their own type code; any other
        /// type is left out.
        /// </summary>
        protected override List<JalvaRel.Data.SignalHandlerDataBlock> GetOtherBlocks(DeviceMeasurement measurement)
        {
            return measurement.Blocks.Where(b => b.Type == 6 ||
                b.Type == 7 || b.Type == 8 ||
                b.Type == 9 || b.Type == 11).
                Select(b => new SignalHandlerDataBlock(b.GetData(), b.Type)).ToList();
        }
        public override bool ValidatePulseBlocks(IEnumerable<byte[]> items)
        {
            if (items == null)
                return false;
            return items.Any(b => b != null && b.Length > 0);
        }

        /// <summary>
        /// Matrix and source lookups use -1, so in GetData they only match a block whose Type is
        /// -1. Pulses come from type 3 blocks.
        /// </summary>
        public override int MatrixBlockType { get { return -1; } }

        public override int PulseBlockType { get { return 3; } }

        public override int SourceBlockType { get { return -1; } }

        /// <summary>
        /// HF and TDR count as compatible in either order, as does any type with itself; every
        /// other pair does not.
        /// </summary>
        public override bool MeasureTypesTrendCompatible(MeasureType x, MeasureType y)
        {
            if (x == y || (x == MeasureType.HF && y == MeasureType.TDR) || (x == MeasureType.TDR && y == MeasureType.HF))
                return true;
            return false;
        }
        /// <summary>
        /// Only IPdDevice&lt;IComplexPulse&gt; is handled; any other T returns default(T).
        /// </summary>
        public override T GetData<T>(DeviceMeasurement measurement)
        {
            if (typeof(T) == typeof(IPdDevice<IComplexPulse>))
            {
                var measureBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
                var pulseBlocks = measurement.Blocks.Where(b => b.Type == PulseBlockType).Select(b => b.GetData()).ToList();
                var sourceBlock = measurement.Blocks.FirstOrDefault(b => b.Type == SourceBlockType);
                var matrixBlock = measurement.Blocks.Where(b => b.Type == MatrixBlockType).Select(b => b.GetData()).FirstOrDefault();
                // Without the type 0 parameter block or at least one pulse block there is nothing
                // to build, so default(T) is returned.
                if (measureBlock == null || pulseBlocks.Count == 0)
                    return default(T);
                var device = GetSignals(this.DeviceType, measureBlock.GetData(), pulseBlocks, null, sourceBlock == null ? null : sourceBlock.GetData(), matrixBlock, measurement);
                // A device is returned only when MeasureTransferChecker accepts its DeviceId for
                // this device type. A null device skips the check and reaches the cast below as
                // null.
                if (device != null)
                    if (!MeasureTransferChecker.IsValid(this.DeviceType, device.Attributes.DeviceId))
                        return default(T);
                // The cast goes through object because C# cannot convert the concrete device type
                // to the type parameter T directly.
                return (T)(object)device;
            }
            return default(T);
        }

        /// <summary>
        /// Online measurement, CPD location and base RFM are switched off. Channel switching on a
        /// single measurement and CDM folder joining are switched on. Every other action is left to
        /// the base class.
        /// </summary>
        public override bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.MOnline:
                case DeviceAction.CPDLocation:
                case DeviceAction.BaseRfm:
                    return false;
                case DeviceAction.ChannelSwitchOnSingleMeasurement:
                case DeviceAction.FolderJoinCDM:
                    return true;
            }
            return base.SupportsAction(mode);
        }

        /// <summary>
        /// Drops leading and trailing NULs, then keeps the first NUL-free segment: "\0AB\0\0CD"
        /// becomes "AB". Text of only NULs gives an empty string, and text must not be null.
        /// </summary>
        public static string FromZeroTerminated(string text)
        {
            text = text.Trim('\0');
            var s = text.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            if (s.Length > 0)
                return s[0];
            return string.Empty;
        }

        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var result = new MeasureHeaderParameters();
            var measureBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            if (measureBlock != null)
            {
                var param = measureBlock.GetData().Deserialize<stParameters>();
                // MeasureType is TDR when the parameters report RFM data and HF otherwise.
                if (param.HasRfm())
                    result.MeasureType = MeasureType.TDR;
                else
                    result.MeasureType = MeasureType.HF;
                var enabled = new List<UInt16>();
                for (byte j = 0; j < param.PDParameters.Param.Length; j++)   // Заполняем результат измерения
                {
                    string channelName = $"{Resources.Channel} {j + 1}";
                    // Every channel in Param gets its values added whether enabled or not. Only
                    // the indexer result decides whether its index also goes into EnabledChannels.
                    if (param.PDParameters[j])
                        enabled.Add(j);
                    result.Parameters.Add(new NamedParameter(0, Resources.PDIHF, param.PDParameters.Param[j].PDI / 10d, time, channelName, NamedParameterUnit.Power, j));
                    // Q02mV / 1000 gives the volt value, and multiplying by ChannelSensitivity
                    // gives the Q02HF value: 400 mV at sensitivity 0.5 yields 0.4 and 0.2.
                    result.Parameters.Add(new NamedParameter(1, Resources.Q02HF, param.PDParameters.Param[j].Q02mV / 1000d * param.PDParameters.Param[j].ChannelSensitivity, time, channelName, NamedParameterUnit.Nanoculons, j));
                    result.Parameters.Add(new NamedParameter(2, Resources.Q02HFV, param.PDParameters.Param[j].Q02mV / 1000d, time, channelName, NamedParameterUnit.Volts, j));
                    // Trends are stored in hundredths, so a raw 150 becomes 1.5. Jump values pass
                    // through unscaled, and the pulse count sums SumPDPlus and SumPDMinus.
                    result.Parameters.Add(new NamedParameter(500, Resources.PDITrend, param.PDParameters.Param[j].PDI_t * 0.01d, time, channelName, NamedParameterUnit.TrendYear, j));
                    result.Parameters.Add(new NamedParameter(501, Resources.Q02Trend, param.PDParameters.Param[j].Q02_t * 0.01d, time, channelName, NamedParameterUnit.TrendYear, j));
                    result.Parameters.Add(new NamedParameter(600, Resources.PdiJump, param.PDParameters.Param[j].PDI_j, time, channelName, NamedParameterUnit.Percent, j));
                    result.Parameters.Add(new NamedParameter(601, Resources.AmpJump, param.PDParameters.Param[j].Q02_j, time, channelName, NamedParameterUnit.Percent, j));
                    result.Parameters.Add(new NamedParameter(701, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulseCount, param.PDParameters.Param[j].SumPDPlus + param.PDParameters.Param[j].SumPDMinus, time, channelName, NamedParameterUnit.None, j));
                }
                // rfm marks channels that already received TDRExists = 1, so the loop below gives
                // the remaining channels 0.
                bool[] rfm = new bool[param.PDParameters.Param.Length];
                {
                    var rfms = param.RFM.Where(r => r.SizeRFM > 0);
                    // Records with SizeRFM of 0 are dropped first. Several records for one NumChan
                    // collapse into one group, so each channel is flagged once.
                    var pulses = rfms.GroupBy(g => g.NumChan);
                    foreach (var pulse in pulses)
                    {
                        var num = pulse.First().NumChan;
                        if (num >= rfm.Length)
                            continue;
                        rfm[num] = true;
                        string channelName = $"{Resources.Channel} {num + 1}";
                        result.Parameters.Add(new NamedParameter(1601, Resources.TDRExists, 1, time, channelName, NamedParameterUnit.None, num));
                    }
                }
                for (byte j = 0; j < param.PDParameters.Param.Length; j++)   // Заполняем результат измерения
                {
                    if (!rfm[j])
                    {
                        string channelName = $"{Resources.Channel} {j + 1}";
                        result.Parameters.Add(new NamedParameter(1601, Resources.TDRExists, 0, time, channelName, NamedParameterUnit.None, j));
                    }
                }
                result.EnabledChannels = enabled.ToArray();
            }
            else
            {
                // No parameter block: a block of type 65535 or above marks a settings measurement;
                // otherwise MeasureType stays at its initial value.
                if (measurement.Blocks.Any(b => b.Type >= 65535))
                    result.MeasureType = MeasureType.Settings;
            }
            return result;
        }
        /// <summary>
        /// Virtual so CDM30Browser can supply its own import. The setup comes from the first block
        /// above type 65535. Without such a block nothing changes.
        /// </summary>
        public virtual void ParseConfig(DeviceFolder rootFolder, MeasureInfo info, DeviceMeasurement measurement)
        {
            if (measurement == null)
                measurement = DeviceMeasurement.Load(info);
            var block = measurement.Blocks.FirstOrDefault(b => b.Type > 65535);
            if (block == null)
                return;
            var setup = block.GetData().Deserialize<stSetup>();
            var names = rootFolder.GetChannelNames();
            if (names == null)
                names = new ChannelNameCollection();
            LocationShematicDatabase.Root = rootFolder.GetFullPath();
            // A null result from Load is replaced only once a channel needs a location entry, and
            // Root stays set after this method returns.
            var properties = LocationShematicDatabase.Load();
            var cp1251 = System.Text.Encoding.GetEncoding(1251);
            bool chanelViopSaveRequired = false;
            bool chanelBindingSaveRequired = false;
            for (uint i = 0; i < setup.PDSetupInfo.ChannelInfo.Length; i++)
            {
                if (setup.PDSetupInfo.ChannelInfo[i].On == 0)
                    continue;
                var channel = i;
                // An enabled channel gets a ChannelName entry even when no scheme name is found.
                // That entry is persisted only if some channel sets chanelBindingSaveRequired.
                var name = names.Items.FirstOrDefault(j => j.Index == channel);
                if (name == null)
                {
                    name = new ChannelName() { Index = channel };
                    names.Items.Add(name);
                }
                if (setup.PDSetupInfo.ChannelInfo[i].SchemeElement != 0)
                {
                    name.Name = FromZeroTerminated(cp1251.GetString(setup.Scheme.Elements[setup.PDSetupInfo.ChannelInfo[i].SchemeElement - 1].cablename));
                    chanelBindingSaveRequired = true;
                }
                if (setup.PDSetupInfo.ChannelInfo[i].DontSaveTDR != 1)
                {
                    if (properties == null)
                        properties = new LocationTreeWrappeerCollection();
                    chanelViopSaveRequired = true;
                    // Entries match only on a ChannelKey holding exactly this one channel. Keys
                    // with more channels never match, so a new single-channel entry is added.
                    var def = properties.Items.FirstOrDefault(j => j.ChannelKey != null && j.ChannelKey.SequenceEqual(new uint[] { channel }));
                    if (def == null)
                    {
                        def = new LocationTreeWrappeer()
                        {
                            ChannelKey = new uint[] { channel }
                        };
                        properties.Items.Add(def);
                    }
                    // VOP is Ku / 100, so raw 120 gives 1.2. The tree is rebuilt from one enabled
                    // sensor and the channel's CableLength, discarding any earlier tree, and its
                    // Factor takes the same VOP.
                    def.VOP = setup.PDSetupInfo.ChannelInfo[i].Ku / 100d;
                    var chSensors = new List<SensorDefinition>() { new SensorDefinition() { Channel = channel, IsEnabled = true, Key = "SENSOR" } };
                    def.Tree = LocationTree.Default(chSensors, setup.PDSetupInfo.ChannelInfo[i].CableLength);
                    def.Tree.Factor = def.VOP;
                }
            }
            // Each store is written at most once, after all channels, and only when at least one
            // channel changed it.
            if (properties != null && chanelViopSaveRequired)
                LocationShematicDatabase.Save(properties);
            if (names != null && chanelBindingSaveRequired)
                rootFolder.SetChannelNames(names);
        }
    }
}
