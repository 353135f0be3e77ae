/*
 * Signal-browser plugin for CDM-15 devices. It accepts pulse blocks that carry data, turns blocks
 * of types 6, 7, 8, 9 and 11 into custom blocks, and loads distance objects from the data adapter.
 * For the highlight view it lists signal save times by querying MySQL directly. Subclasses reuse
 * all of this, changing only DeviceType and, for CDM-45, the Start base used to turn channels into
 * measurement item addresses.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    using JalvaRel.CommonObjects;
    using JalvaRel.CommonObjects.Selectors;
    using JalvaRel.Data;
    using MySql.Data.MySqlClient;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class CDM15ignalBrowser : BasePDProwserPlugin, IExtendedSignalBrowser, IIndependantSignalDetailsBrowser, ISignalDetailsBrowserBase
    {
        public override bool IsLocationEnabled => false;

        /// <summary>
        /// True only when at least one item has a non-null, non-empty Data array; a null or empty
        /// sequence gives false.
        /// </summary>
        public override bool ValidatePulseBlocks(IEnumerable<JalvaRel.CommonInterfaces.RawDataItem> items)
        {
            return items != null && items.Any(b => b.Data != null && b.Data.Length > 0);
        }

        protected override List<DistObject> GetDistObjects(SignalBrowserContext context)
        {
            return DataSourceAdapter.Current.GetDistObjects(context.DeviceId);
        }

        public override bool SetupNeeded => false;

        public override string DeviceType => "CDM-15";

        public override int MatrixBlock => int.MaxValue;

        public override int SourceBlock => int.MaxValue;

        /// <summary>
        /// Base of the per-channel item address, which steps by 50 per channel; for example,
        /// channel 3 gives 4225 + 150 = 4375.
        /// </summary>
        protected virtual int Start => 4225;

        public override List<SignalHandlerDataBlock> GetCustomBlocks(IEnumerable<JalvaRel.CommonInterfaces.RawDataItem> items)
        {
            // These block types are the same set (6, 7, 8, 9, 11) that the highlight queries
            // filter on.
            return new List<SignalHandlerDataBlock>(items.Where(b => b.Type == 0x6 || b.Type == 0x7 || b.Type == 0x8 || b.Type == 0x9 || b.Type == 0xb).Select(b => new SignalHandlerDataBlock(b.Data, b.Type)));
        }

        /// <summary>
        /// Returns a list holding one Rfm entry whose Items are the matching save times. Returns
        /// null if the adapter exposes no connection settings or if anything throws.
        /// </summary>
        public List<SignalDetails> GetHighlightDetails(long deviceId, DateTime from, DateTime to, uint[] channels)
        {
            try
            {
                var result = new List<SignalDetails>();
                var rfm = new SignalDetails() { DeviceId = deviceId, Title = Properties.Resources.Rfm };
                result.Add(rfm);
                // Direct SQL needs the adapter's connection string, so a different adapter type
                // means no result.
                if (!(DataSourceAdapter.Current is IAdapterConnection cn))
                {
                    return null;
                }

                using (var connection = new MySqlConnection(cn.ConnectionSettings))
                {
                    connection.Open();
                    // Without a channel filter, every distinct save time of this device's signal
                    // records of those types within the time range is listed.
                    if (channels == null || channels.Length == 0)
                    {
                        using (var command = new MySqlCommand("select distinct savetime from dat_signals where id_device=@device and savetime>=@from and savetime<=@to and dat_signals.type in (6,7,8,9,11) order by savetime", connection))
                        {
                            command.Parameters.AddWithValue("@device", deviceId);
                            command.Parameters.AddWithValue("@from", from);
                            command.Parameters.AddWithValue("@to", to);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    rfm.Items.Add(reader.GetDateTime(0));
                                }
                            }
                        }

                    }
                    else
                    {
                        // Channels are turned into item addresses through Start, and these
                        // addresses fill the IN list of the query below.
                        var groups = new List<int>();
                        foreach (var c in channels)
                        {
                            groups.Add(Start + (int)(c * 50));
                        }

                        // With channels, a save time counts only if it is also a signal save time
                        // in range and one of those channel addresses recorded a measurement above
                        // zero at that time.
                        using (var command = new MySqlCommand(" SELECT distinct dat_measures.savetime FROM dat_measures " +
                                                 " INNER JOIN dat_item ON dat_measures.id_item = dat_item.id_item " +
                                                 " INNER JOIN dic_group ON fn_GetRootGroup(dat_item.id_group) = dic_group.id_group " +
                                                 "INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                                                 " WHERE dat_device_group.id_device=@device and dat_item.addr in (" + string.Join(", ", groups) + ") and dat_measures.savetime in " +
                                                 " (select distinct savetime from dat_signals where id_device=@device and savetime>=@from and savetime<=@to and dat_signals.type in (6,7,8,9,11)) and " +
                                                 " dat_measures.value>0", connection))
                        {
                            command.Parameters.AddWithValue("@device", deviceId);
                            command.Parameters.AddWithValue("@from", from);
                            command.Parameters.AddWithValue("@to", to);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    rfm.Items.Add(reader.GetDateTime(0));
                                }
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }
    }
}
