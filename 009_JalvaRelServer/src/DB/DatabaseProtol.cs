/*
 * Reads and writes forecast data in a MySQL database for linked devices, and turns stored PRPD
 * blocks into pulse and setup structures. GetForecastInfo lists a device's unprocessed forecasts
 * in time order. MoveForecastResult rebuilds their result rows from diagnostic states, and
 * FinishForecast marks them processed so they drop out of the next listing. GetFullPdInfo loads
 * every block saved at one time and builds one channel and matrix per block; when a resolver knows
 * the device type, it adds energy history and a trend through GetHistory and GetTrend. Each method
 * opens its own connection, and device links are shared through a concurrent cache filled by
 * GetSourceDevice.
 */
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using Jalvarel.Expert.Kernel;
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace JalvaRel.Server.DB
{
    static class DatabaseProtol
    {
        /// <summary>
        /// Replaces the stored results of one forecast with diagnostic states read for its device,
        /// time and channel; any failure is swallowed and the delete is rolled back, so old rows
        /// stay when an insert fails.
        /// </summary>
        public static void MoveForecastResult(ForecastInfo forecast, LinkDevice link)
        {
            try
            {
                using (var connection = new MySqlConnection(SqlCommands.ConnectionString))
                {
                    connection.Open();
                    // The two select commands below are created without this transaction; only the
                    // delete and the final insert are given it.
                    var transaction = connection.BeginTransaction();
                    using (var command = new MySqlCommand("delete from forecast_result where id_forecast=@id_forecast", connection, transaction))
                    {
                        command.Parameters.AddWithValue("@id_forecast", forecast.ID);
                        command.ExecuteNonQuery();
                    }

                    // Every row read here has channel equal to forecast.Channel, because the query
                    // filters on it, and each row becomes one FCR.
                    var result = new List<FCR>();
                    using (var command = new MySqlCommand("select state, channel from diag_result_state where device_unique_key=@device_unique_key and savetime=@savetime and channel=@channel", connection))
                    {
                        command.Parameters.AddWithValue("@device_unique_key", link.UK);
                        command.Parameters.AddWithValue("@savetime", forecast.Time);
                        command.Parameters.AddWithValue("@channel", forecast.Channel);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(new FCR(reader.GetInt32("channel"), reader.GetInt32("state")));
                            }
                        }
                    }

                    // Only positive states get a type lookup; rows with state 0 or below keep Type
                    // null and are inserted with id_type NULL.
                    foreach (var item in result.Where(a => a.State > 0))
                    {
                        using (var command = new MySqlCommand("SELECT custom_variable_invoker.key_string, custom_variable_storage.value FROM custom_variable_storage INNER JOIN custom_variable_invoker  ON custom_variable_storage.id_invoker = custom_variable_invoker.id_invoker  WHERE custom_variable_invoker.key_string LIKE 'DPDINONZERO_%' AND custom_variable_invoker.key_2 = @channel AND custom_variable_invoker.key_1 = @device AND custom_variable_storage.savetime = @savetime limit 1", connection))
                        {
                            command.Parameters.AddWithValue("@device", link.UK);
                            command.Parameters.AddWithValue("@channel", item.Channel);
                            command.Parameters.AddWithValue("@savetime", forecast.Time);

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    try
                                    {
                                        // Strips the prefix and parses the rest, so key
                                        // DPDINONZERO_3 gives Type 3. A suffix that is not an
                                        // integer throws, is caught and leaves Type null. Both
                                        // paths break, so only the first row counts.
                                        item.Type = Convert.ToInt32(reader.GetString("key_string").Replace("DPDINONZERO_", string.Empty));
                                        break;
                                    }
                                    catch
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // With no state rows nothing is inserted, but the delete still commits, so the
                    // forecast ends with no result rows.
                    if (result.Count > 0)
                    {
                        // Builds one multi-row VALUES list. For example, forecast 12 with rows
                        // (state 2, type 3) and (state 0, no type) gives (12, 2, 3), (12, 0,
                        // NULL); every value is an integer or the NULL text from TypeString.
                        var joined = string.Join(", ", result.Select(r => string.Format("({0}, {1}, {2})", forecast.ID, r.State, r.TypeString)));
                        using (var command = new MySqlCommand("insert into forecast_result (id_forecast,state,id_type) values " + joined, connection, transaction))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Setting processed=1 removes the forecast from the query in GetForecastInfo. An id that
        /// matches no row updates nothing and raises no error.
        /// </summary>
        public static void FinishForecast(uint id)
        {
            using (var connection = new MySqlConnection(SqlCommands.ConnectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("update forecast set processed=1, updated=now() where id=@id", connection))
                {
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Merges two sources for one signal address. The first is forecast_parameters values with
        /// times strictly between from and to. The second is history from SqlCommands for the
        /// source device key, cut off at the earliest forecast time found.
        /// </summary>
        public static List<ISignalValue> GetHistory(LinkDevice link, ushort address, DateTime from, DateTime to)
        {
            var iTo = to;

            var list = new List<ISignalValue>();
            using (var connection = new MySqlConnection(SqlCommands.ConnectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("SELECT forecast_parameters.value,  forecast.time FROM forecast_parameters INNER JOIN forecast ON forecast_parameters.id_forecast = forecast.id WHERE  forecast.id_device=@id_device AND forecast_parameters.address=@address and forecast.time>@from and forecast.time<@to order by forecast.time", connection))
                {
                    command.Parameters.AddWithValue("@id_device", link.ID);
                    command.Parameters.AddWithValue("@address", address);
                    command.Parameters.AddWithValue("@from", from).DbType = DbType.DateTime;
                    command.Parameters.AddWithValue("@to", to).DbType = DbType.DateTime;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var item = new HistoryItem()
                            {
                                Time = reader.GetDateTime("time"),
                                Value = reader.GetFloat("value")
                            };

                            // Tracks the earliest forecast time. With from at day 0, to at day 90
                            // and forecast rows on days 60 and 75, iTo becomes day 60, so external
                            // history is fetched from day 0 to day 60. With no rows, iTo stays at
                            // to.
                            if (item.Time < iTo)
                            {
                                iTo = item.Time;
                            }

                            list.Add(item);
                        }
                    }
                }
            }

            var hlist = new List<ISignalValue>(SqlCommands.GetHistoryAs<ISignalValue>(address, link.UKSource, from, iTo, v => v));
            // The forecast rows are appended after the external history rather than merged into it
            // by time.
            hlist.AddRange(list);

            return hlist;

        }

        public static FullPdInfo GetFullPdInfo(CallerInfo info, TimeSpan timespan, LinkDevice link)
        {
            // Picks the first resolver whose device list contains the device type; null skips the
            // energy and trend step below.
            var resolver = Resolvers.FirstOrDefault(r => r.Devices.Contains(info.DeviceType));

            var blocks = GetForecastBlocks(info.Time, link);
            if (blocks.Count == 0)
            {
                return null;
            }

            var pulse = new PdChannelCollection<IComplexPulse>()
            {
                MaxChannels = blocks.Count,
                PhaseShift = 0,
                Period = 0.02,
            };
            pulse.Version.Q02CalculationVersion = 0;
            pulse.Attributes.DeviceId = link.ID;

            pulse.Matrix = new MatrixCollection(pulse);

            var setup = PdSetupInfo.GetVoid();
            foreach (var item in blocks.Select(b => TablePRPD.Parse(b.Data)))
            {
                // Each block overwrites Period, so the last block's frequency wins; for example,
                // 50 Hz gives 0.02.
                pulse.Period = 1 / item.Header.Frequency;
                var ch = new PdChannel<IComplexPulse>(item.Header.Channel, pulse)
                {
                    IsEnabled = true,
                    IsHF = item.Header.Units == TablePRPDHeaderUnits.PrPS,
                    MeasureLength = item.Header.AccumulatedFor,
                    ScaleBase = -75,
                    ScaleFactor = 1.0f,
                    Sens = item.Header.Sensitivity,
                };

                pulse.Add(item.Header.Channel, ch);

                var item2 = new DevicePdMatrix(pulse.Matrix)
                {
                    RatedVoltage = ch.RatedVoltage,
                    Freq = item.Header.Frequency,
                    Sens = item.Header.Sensitivity,
                    IsEnabled = true,
                    Channel = item.Header.Channel,
                    MeasurementLenght = item.Header.AccumulatedFor,
                    Amplitude = item.Header.AmplitudeQ02,
                    Energy = 0,
                    IsHf = ch.IsHF,
                    PDI = 0,
                    Q02mV = item.Header.AmplitudeQ02,
                    MaxAmp = item.Header.Max,
                    MinAmp = item.Header.Min,
                    Mx = item.Header.Mx,
                    My = item.Header.My
                };

                // Copies only nonzero PRPD cells as sparse items, mapping the first index to X and
                // the second to Y.
                for (int y = 0; y < item2.Mx; y++)
                {
                    for (int x = 0; x < item2.My; x++)
                    {
                        if (item.PRPD[y, x] > 0)
                        {
                            item2.Items.Add(new DevicePdMatrixItem() {X = y, Y = x, Count = (int)item.PRPD[y, x] });
                        }
                    }
                }

                // PDSource is 0 for PrPS channels (IsHF true) and 1 for all others, indexed by the
                // header's channel number.
                setup.PDSource[item.Header.Channel] = item2.IsHf ? (ushort)0 : (ushort)1;
                setup.IsEnabled[item.Header.Channel] = true;
                setup.Q02[item.Header.Channel] = item.Header.AmplitudeQ02;
                setup.SourceAmp[item.Header.Channel] = item.Header.AmplitudeQ02;

                if (resolver != null)
                {
                    var tag = resolver.Resolve(AddressResolverAddress.EnergyUHF, item.Header.Channel);

                    if (tag.HasValue)
                    {
                        
                        // Looks back 90 days from the forecast time, using the resolved energy
                        // address for this channel.
                        var points = GetHistory(link, (ushort)tag.Value, info.Time.Subtract(TimeSpan.FromDays(90)), info.Time);
                        if (points.Count > 0)
                        {
                            // GetTrend receives !IsHf as its uhf flag, which selects mode 1 and
                            // threshold -70 inside the trend calculation.
                            setup.PdiTrend[item.Header.Channel] = GetTrend(points, !item2.IsHf);
                            // Energy takes the value of the newest point by time, since GetHistory
                            // does not return one time-ordered list.
                            var lastEnergy = points.OrderByDescending(h => h.Time).FirstOrDefault();
                            setup.Energy[item.Header.Channel] = lastEnergy.Value;
                        }
                    }
                }

                pulse.Matrix.Add(item2);

            }

            return new FullPdInfo()
            {
                HasPdBlocks = true,
                PulseInfo = pulse,
                SetupInfo = setup
            };
        }

        /// <summary>
        /// Returns 0 when the points span under 10 days (for example 9.5 days) and on any
        /// exception. Otherwise it feeds each point as (days since the first element, value) into
        /// TrendCalculator.AvgTrendCalc, which accumulates into the ref sums, and returns Ratio -
        /// 1.
        /// </summary>
        private static double GetTrend(List<ISignalValue> array, bool uhf)
        {
            try
            {
                var start = array.Min(e => e.Time);
                if ((array.Max(e => e.Time) - start).TotalDays < 10)
                {
                    return 0;
                }

                double A = 0, Xj = 0, Xj1 = 0, Yj = 0, Yj1 = 0, SumY = 0, SumX = 0, SumX2 = 0, SumXY = 0, SumY2 = 0, Ratio = 0, SumGe = 0, Aux1 = 0, Aux2 = 0;
                uint countA = 0, countB = 0, mode = (uint)(uhf ? 1 : 0);
                if (array == null || array.Count == 0)
                    return 0;

                var s = array[0].Time;
                double t = 0, v = 0;
                var i = false;

                for (int j = 0; j < array.Count; j++)
                {
                    var d = array[j];
                    t = (d.Time - s).TotalDays;
                    v = d.Value;

                    // The first time the calculator returns 1, A is set to that point's day
                    // offset, and i keeps later points from changing it. Xj and Xj1 then carry
                    // this point's time and value into the next call.
                    if (TrendCalculator.AvgTrendCalc(ref A, ref t, ref v, ref Xj, ref Xj1, ref Yj, ref Yj1, ref SumY, ref SumX, ref SumX2, ref SumXY, ref SumY2, ref Ratio, ref SumGe, ref Aux1, ref Aux2, ref countA, ref countB, mode, uhf ? -70 : 0.001) == 1 && !i)
                    {
                        i = true;
                        A = t;
                    }
                    Xj = t;
                    Xj1 = v;
                }
                return Ratio - 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Matches the time exactly and skips rows whose data is null; Data ends up null if the
        /// column value is not a byte array.
        /// </summary>
        public static List<ForecastBlock> GetForecastBlocks(DateTime time, LinkDevice link)
        {
            var result = new List<ForecastBlock>();
            using (var connection = new MySqlConnection(SqlCommands.ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand("select id,channel, data from forecast where time=@time and id_device=@id_device and data is not null", connection))
                {
                    command.Parameters.AddWithValue("@id_device", link.ID);
                    command.Parameters.AddWithValue("@time", time);

                    using (var table = new DataTable())
                    {
                        table.Load(command);
                        foreach (var row in table.Rows.OfType<DataRow>())
                        {
                            result.Add(new ForecastBlock() { ID = row.GetCellAs<uint>("id"), Channel = row.GetCellAs<uint>("channel"), Data = row["data"] as byte[] });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists forecasts with processed=0 that have data, oldest first. Once FinishForecast has
        /// run for an id, that forecast leaves this list.
        /// </summary>
        public static List<ForecastInfo> GetForecastInfo(LinkDevice link)
        {
            var result = new List<ForecastInfo>();
            using (var connection = new MySqlConnection(SqlCommands.ConnectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("select id, time, channel from forecast where processed=0 and id_device=@id_device and data is not null order by time", connection))
                {
                    command.Parameters.AddWithValue("@id_device", link.ID);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new ForecastInfo()
                            {
                                ID = reader.GetUInt32("id"),
                                Time = reader.GetDateTime("time"),
                                Channel = reader.GetInt32("channel")
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Holds one state row while MoveForecastResult builds its insert. Type is filled only for
        /// positive states whose variable key parses as a number.
        /// </summary>
        private class FCR
        {
            public FCR(int channel, int state)
            {
                this.Channel = channel;
                this.State = state;
            }
            public int Channel { get; }
            public int State { get; }
            public int? Type { get; set; }

            /// <summary>
            /// Emits NULL as SQL text so a missing type is inserted as a null id_type.
            /// </summary>
            public string TypeString => Type == null ? "NULL" : Type.Value.ToString();

            public override string ToString()
            {
                return string.Format("{0}: {1}", Channel, State);
            }
        }

        /// <summary>
        /// Cache of device links keyed by the device's unique id and shared by all callers;
        /// GetSourceDevice fills it and GetLink only reads it.
        /// </summary>
        private static readonly ConcurrentDictionary<long, LinkDevice> databaseMappings = new ConcurrentDictionary<long, LinkDevice>();

        public static ConcurrentDictionary<long, LinkDevice> DatabaseMappings => databaseMappings;

        /// <summary>
        /// Checks the cache only and never queries the database, so a link is found here only after
        /// GetSourceDevice has added it.
        /// </summary>
        public static bool GetLink(long uk, out LinkDevice link)
        { 
            if (databaseMappings.TryGetValue(uk, out link))
            {
                return true;
            }

            return false;
        }

        public static LinkDevice GetSourceDevice(DeviceInfo sourceDevice)
        {
            if (!databaseMappings.TryGetValue(sourceDevice.UniqueId, out var link))
            {
                var sourceParams = SqlCommands.GetDatabaseDeviceSource(sourceDevice.Id, sourceDevice.Type);

                // When no source is found, the method returns null and caches nothing, so the next
                // call queries again.
                if (sourceParams == null)
                {
                    return null;
                }

                link = new LinkDevice()
                {
                    ID = sourceDevice.Id,
                    UK = sourceDevice.UniqueId,
                    IDSource = sourceParams.Value.Key,
                    UKSource = sourceParams.Value.Value
                };

                // If another thread stored the same key first, TryAdd keeps that entry and this
                // call still returns its own new link.
                databaseMappings.TryAdd(sourceDevice.UniqueId, link);
            }

            return link;
        }

        /// <summary>
        /// GetFullPdInfo uses the first resolver in this array whose Devices list contains the
        /// device type.
        /// </summary>
        public static IAddressResolver[] Resolvers { get; } = new IAddressResolver[]
        {
            new GISDMAddressResolver()
        };
    }

    /// <summary>
    /// Pairs a device's id and unique key with those of its source device. UK keys the diagnostic
    /// state lookups, ID keys forecast rows, and UKSource keys external history.
    /// </summary>
    class LinkDevice
    {
        public long ID { get; set; }
        public long UK { get; set; }
        public long IDSource { get; set; }
        public long UKSource { get; set; }
    }

    public class ForecastBlock
    {
        public uint ID { get; set; }
        public uint Channel { get; set; }
        public byte[] Data { get; set; }
    }

    class ForecastInfo
    {
        public uint ID { get; set; }
        public DateTime Time { get; set; }
        public int Channel { get; set; }
    }

    class GISDMAddressResolver : IAddressResolver
    {

        /// <summary>
        /// Only EnergyUHF resolves, stepping 30 addresses per channel; for example, channel 2 gives
        /// 5058 + 60 = 5118. Other tags return null, and GetFullPdInfo then skips history for that
        /// channel.
        /// </summary>
        public int? Resolve(AddressResolverAddress tag, int channel)
        {
            switch (tag)
            {
                case AddressResolverAddress.EnergyUHF:
                    return 5058 + (channel * 30);
                default:
                    return null;
            }
        }

        public string[] Devices { get; } = new[] { "MDR", "GIS-DM", "CDR", "PDAnalyzer", "TDMM3F" };
    }
}
