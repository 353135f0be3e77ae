/*
 * Plugin for a device type whose line objects come straight from the data source by device id and
 * whose extra blocks are the type 8 and type 16 items. It also provides BaseHighlightDetails, a
 * static query that lists a device's stored save times within a time range; this class and other
 * plugins expose it through GetHighlightDetails. Location display is off and settings are not
 * loaded.
 */
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Selectors;
using JalvaRel.Data;
using static JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using static JalvaRel.Data.DefaultHandlers;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class CDM6ignalBrowser : BasePDProwserPlugin, IExtendedSignalBrowser, IIndependantSignalBrowser
    {
        public override bool IsLocationEnabled => false;

        /// <summary>
        /// Unlike the base, this asks for the device's objects directly, with no type switch and no
        /// exception handling.
        /// </summary>
        protected override List<DistObject> GetDistObjects(SignalBrowserContext context)
        {
            return DataSourceAdapter.Current.GetDistObjects(context.DeviceId);
        }
        public override bool SetupNeeded => false;
        public override string DeviceType => "CDM-6/15/30/45";

        protected virtual int Start => 5225;
        public override List<SignalHandlerDataBlock> GetCustomBlocks(
            IEnumerable<JalvaRel.CommonInterfaces.RawDataItem> items)
        {
            // Wraps each type 8 or type 16 item as a SignalHandlerDataBlock carrying its type, in
            // item order; the list is empty when no item matches.
            return new List<SignalHandlerDataBlock>(items.Where(b => b.Type == 8 || b.Type == 16).Select(b => new SignalHandlerDataBlock(b.Data, b.Type)));
        }

        public List<SignalDetails> GetHighlightDetails(long deviceId, DateTime from, DateTime to, uint[] channels)
        {
            return BaseHighlightDetails(deviceId, from, to, channels);
        }

        /// <summary>
        /// Returns one SignalDetails, titled with the Rfm resource, whose Items are the savetime
        /// values in dat_signals_info for the device between from and to, both inclusive. It
        /// returns null when the current adapter does not implement IAdapterConnection or when
        /// anything throws.
        /// </summary>
        public static List<SignalDetails> BaseHighlightDetails(long deviceId, DateTime from, DateTime to, uint[] channels)
        {
            try
            {
                List<SignalDetails> result = new List<SignalDetails>();
                // The details object is added to result first and filled by the reader afterwards,
                // so the returned list holds it with every row read.
                SignalDetails details = new SignalDetails()
                {
                    DeviceId = deviceId,
                    Title = Properties.Resources.Rfm
                };
                result.Add(details);
                IAdapterConnection adapter = DataSourceAdapter.Current as IAdapterConnection;
                if (adapter == null)
                {
                    return null;
                }
                using (MySqlConnection cn = new MySqlConnection(adapter.ConnectionSettings))
                {
                    cn.Open();
                    string s = "select savetime from dat_signals_info where id_device=@id_device and savetime>=@from and savetime<=@to";
                    // A null or empty channels array means no channel filter; for example, {1, 3}
                    // appends " and channel in (1,3)".
                    if (channels != null && channels.Length > 0)
                    {
                        s = s + " and channel in (" + string.Join(",", channels) + ")";
                    }
                    using (MySqlCommand cmd = new MySqlCommand(s, cn))
                    {
                        cmd.Parameters.AddWithValue("@id_device", deviceId);
                        cmd.Parameters.AddWithValue("@from", from);
                        cmd.Parameters.AddWithValue("@to", to);
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                details.Items.Add(reader.GetDateTime("savetime"));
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
