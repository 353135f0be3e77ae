/*
 * Adapts the CDM-45 measurement browser to CDM-30 devices. It inherits the block-type settings,
 * data extraction and action support, and overrides the device label, pulse-block check, header
 * parsing and configuration import. ParseHeader turns the type 0 parameter block into per-channel
 * named values plus a TDR flag for each channel. ParseConfig reads the first block above type
 * 65535 as a setup record and updates the folder's channel names and the location schematic
 * database from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.Data.CDM30;
using JalvaRel.Location;
using Privilix.Portable.DataModel;
using Resources = Privilix.Portable.Properties.Resources;

namespace Privilix.Portable.Plugins
{
    public class CDM30Browser : CDM45Browser
    {
        public override string DeviceType { get { return "CDM-30"; } }

        /// <summary>
        /// Returns true when at least one array is non-null and non-empty. A null or empty
        /// sequence, or one holding only null or zero-length arrays, yields false.
        /// </summary>
        public override bool ValidatePulseBlocks(IEnumerable<byte[]> items)
        {
            if (items == null)
                return false;
            return items.Any(b => b != null && b.Length > 0);
        }

        /// <summary>
        /// Overrides the virtual importer in CDM45Browser with the same steps. When measurement is
        /// null it is loaded from info, so info must then identify a stored measurement.
        /// </summary>
        public override void ParseConfig(DeviceFolder rootFolder, MeasureInfo info, DeviceMeasurement measurement)
        {
            if (measurement == null)
                measurement = DeviceMeasurement.Load(info);
            // Only the first block with a type above 65535 is read as setup. Without one the
            // method returns before touching names or the location database.
            var block = measurement.Blocks.FirstOrDefault(b => b.Type > 65535);
            if (block == null)
                return;
            var setup = block.GetData().Deserialize<stSetup>();
            Console.WriteLine(setup);
            var names = rootFolder.GetChannelNames();
            if (names == null)
                names = new ChannelNameCollection();
            // Root is static, so the folder path set here stays in effect after this call, and it
            // is in place before Load and the later Save run.
            LocationShematicDatabase.Root = rootFolder.GetFullPath();
            var properties = LocationShematicDatabase.Load();
            var cp1251 = System.Text.Encoding.GetEncoding(1251);
            bool chanelViopSaveRequired = false;
            bool chanelBindingSaveRequired = false;
            for (uint i = 0; i < setup.PDSetupInfo.ChannelInfo.Length; i++)
            {
                if (setup.PDSetupInfo.ChannelInfo[i].On == 0)
                    continue;
                var channel = i;
                var name = names.Items.FirstOrDefault(j => j.Index == channel);
                if (name == null)
                {
                    name = new ChannelName() { Index = channel };
                    names.Items.Add(name);
                }
                if (setup.PDSetupInfo.ChannelInfo[i].SchemeElement != 0)
                {
                    // SchemeElement is one-based, and 0 means no scheme link: a value of 3 reads
                    // Elements[2]. The cable name bytes are decoded with code page 1251 and cut at
                    // the first NUL.
                    name.Name = FromZeroTerminated(cp1251.GetString(setup.Scheme.Elements[setup.PDSetupInfo.ChannelInfo[i].SchemeElement - 1].cablename));
                    chanelBindingSaveRequired = true;
                }
                // Any value other than 1 rebuilds the channel's location entry with a fresh
                // default tree.
                if (setup.PDSetupInfo.ChannelInfo[i].DontSaveTDR != 1)
                {
                    if (properties == null)
                        properties = new LocationTreeWrappeerCollection();
                    chanelViopSaveRequired = true;
                    var def = properties.Items.FirstOrDefault(j => j.ChannelKey != null && j.ChannelKey.SequenceEqual(new uint[] { channel }));
                    if (def == null)
                    {
                        def = new LocationTreeWrappeer()
                        {
                            ChannelKey = new uint[] { channel }
                        };
                        properties.Items.Add(def);
                    }
                    def.VOP = setup.PDSetupInfo.ChannelInfo[i].Ku / 100d;
                    var chSensors = new List<SensorDefinition>() { new SensorDefinition() { Channel = channel, IsEnabled = true, Key = "SENSOR" } };
                    def.Tree = LocationTree.Default(chSensors, setup.PDSetupInfo.ChannelInfo[i].CableLength);
                    def.Tree.Factor = def.VOP;
                }
            }
            if (properties != null && chanelViopSaveRequired)
                LocationShematicDatabase.Save(properties);
            if (names != null && chanelBindingSaveRequired)
                rootFolder.SetChannelNames(names);
        }

        /// <summary>
        /// Builds the header from the type 0 block. When that block is missing, a block of type
        /// 65535 or above marks the measurement as settings.
        /// </summary>
        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var result = new MeasureHeaderParameters();
            var measureBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            if (measureBlock != null)
            {
                var param = measureBlock.GetData().Deserialize<stParameters>();
                if (param.HasRfm())
                    result.MeasureType = MeasureType.TDR;
                else
                    result.MeasureType = MeasureType.HF;
                var enabled = new List<UInt16>();
                for (byte j = 0; j < param.PDParameters.Param.Length; j++)
                {
                    string channelName = $"{Resources.Channel} {j + 1}";
                    if (param.PDParameters[j])
                        enabled.Add(j);
                    // PDI is divided by 10, so raw 125 gives 12.5. Q02mV is converted to volts and
                    // multiplied by ChannelSensitivity, so 250 mV at sensitivity 2 gives 0.5.
                    result.Parameters.Add(new NamedParameter(0, Resources.PDIHF, param.PDParameters.Param[j].PDI / 10d, time, channelName, NamedParameterUnit.Power, j));
                    result.Parameters.Add(new NamedParameter(1, Resources.Q02HF, param.PDParameters.Param[j].Q02mV / 1000d * param.PDParameters.Param[j].ChannelSensitivity, time, channelName, NamedParameterUnit.Nanoculons, j));
                    result.Parameters.Add(new NamedParameter(2, Resources.Q02HFV, param.PDParameters.Param[j].Q02mV / 1000d, time, channelName, NamedParameterUnit.Volts, j));
                    result.Parameters.Add(new NamedParameter(500, Resources.PDITrend, param.PDParameters.Param[j].PDI_t * 0.01d, time, channelName, NamedParameterUnit.TrendYear, j));
                    result.Parameters.Add(new NamedParameter(501, Resources.Q02Trend, param.PDParameters.Param[j].Q02_t * 0.01d, time, channelName, NamedParameterUnit.TrendYear, j));
                    result.Parameters.Add(new NamedParameter(600, Resources.PdiJump, param.PDParameters.Param[j].PDI_j, time, channelName, NamedParameterUnit.Percent, j));
                    result.Parameters.Add(new NamedParameter(601, Resources.AmpJump, param.PDParameters.Param[j].Q02_j, time, channelName, NamedParameterUnit.Percent, j));
                    result.Parameters.Add(new NamedParameter(701, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulseCount, param.PDParameters.Param[j].SumPDPlus + param.PDParameters.Param[j].SumPDMinus, time, channelName, NamedParameterUnit.None, j));
                }
                bool[] rfm = new bool[param.PDParameters.Param.Length];
                {
                    // Only RFM records with a positive size count. Grouping by NumChan adds one
                    // TDRExists = 1 entry per channel, and NumChan values beyond the channel array
                    // are ignored.
                    var rfms = param.RFM.Where(r => r.SizeRFM > 0);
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
                // Channels not flagged above get TDRExists = 0, so each index from 0 to Length - 1
                // ends with exactly one such entry.
                for (byte j = 0; j < param.PDParameters.Param.Length; j++)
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
                // This threshold includes 65535, while ParseConfig only reads blocks above 65535.
                // Otherwise MeasureType keeps the value MeasureHeaderParameters starts with.
                if (measurement.Blocks.Any(b => b.Type >= 65535))
                    result.MeasureType = MeasureType.Settings;
            }
            return result;
        }
    }
}
