/*
 * Reads one DALNORIO device per call and turns its reply into a timestamped set of measures.
 * ReadData takes the connection values from device attributes 2, 3 and 21. Query then sends the
 * request either over a plain connection or, when attribute 22 is present, through a channel.
 * Static locks shared by every instance serialize channel queries per attribute-22 value. The
 * reply's raw data becomes a single block result, and its matrix is split into per-channel headers
 * whose values are scaled by DataType and stored under keys offset by channel. Any exception,
 * including missing attributes, is logged and reported as Disconnected.
 */
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Data;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using DALNORIO.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Registered for the "DALNORIO" device type; the server picks this handler by the type string.
    /// </summary>
    [HandlerDeviceType("DALNORIO", CustomProtocolHandlerType.Default)]
    public class DALNORIODeviceReader : ICustomProtocolHandler
    {
        /// <summary>
        /// Guards only the lookup-or-create step on ChannelLock, so two threads asking for the same
        /// channel value at once end up holding one shared lock object rather than two different
        /// ones.
        /// </summary>
        public static object MainLock { get; } = new object();
        /// <summary>
        /// Maps each attribute-22 value to the object Query locks on. Entries are added once and
        /// never removed, so queries through the same channel run one at a time across all
        /// instances.
        /// </summary>
        public static ConcurrentDictionary<string, object> ChannelLock { get; } = new ConcurrentDictionary<string, object>();
        public bool CanConvertValue => false;

        public bool CanLimitValue => true;

        public string DeviceType => "DALNORIO";

        public CustomProtocolHandlerType Type => CustomProtocolHandlerType.Default;
        public string ProtocolId => null;

        public TimeSpan QueryTimeout { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Returns the device's reply for data since readFrom, giving up after QueryTimeout (60
        /// seconds by default, passed on as 60000 milliseconds). readFrom keeps its ticks but is
        /// relabeled as local time rather than converted.
        /// </summary>
        private TransportMessage Query(DeviceInfo device, string ip, string port, string deviceId, DateTime readFrom)
        {
            DateTime readTime = new DateTime(readFrom.Ticks, DateTimeKind.Local);
            // Without attribute 22 the query opens its own connection with no locking, and the
            // using block closes it once the reply is returned.
            if (!device.Attributes.TryGetValue(22, out string channelPortIn))
            {
                using (var conn = new DALNORIOServerConnection(ip, Convert.ToInt32(port)))
                {
                    return conn.Query(deviceId, readTime, (int)QueryTimeout.TotalMilliseconds);
                }
            }
            object lockObject = null;
            // Without this lock, two threads could both miss the lookup and each build its own
            // object; the losing TryAdd would leave one thread locking on an object nobody else
            // shares.
            lock (MainLock)
            {
                if (!ChannelLock.TryGetValue(channelPortIn, out lockObject))
                {
                    lockObject = new object();
                    ChannelLock.TryAdd(channelPortIn, lockObject);
                }
            }
            // Holding the per-channel lock across channel start, query and disposal keeps a second
            // query on the same channel from starting until the first channel is closed.
            lock (lockObject)
            {
                using (var channel = new DALNORIOServerConnectionChannel(Convert.ToUInt64(channelPortIn), ip, Convert.ToInt32(port)))
                {
                    // The channel is started before its ActualConnection is taken and queried.
                    channel.Start();
                    var conn = channel.ActualConnection;
                    return conn.Query(deviceId, readTime, (int)QueryTimeout.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Returns Disconnected for a faulted empty reply or any exception, Connected with no
        /// measures for an empty reply, and otherwise Connected with one block and one measure
        /// holding every channel's values.
        /// </summary>
        public AddressRelatedList ReadData(DeviceInfo device, DateTime readFrom, int configCrc)
        {
            try
            {
                // All three attributes must be present; otherwise control falls to the throw
                // below, which the catch turns into a logged Disconnected result.
                if (device.Attributes.TryGetValue(2, out string ip)
                    && device.Attributes.TryGetValue(3, out string port)
                    && device.Attributes.TryGetValue(21, out string deviceId))
                {
                    DateTime readTime = new DateTime(readFrom.Ticks, DateTimeKind.Local);
                    var msg = Query(device, ip, port, deviceId, readFrom);
                    // A faulted reply without data counts as unreachable, while a reply with no
                    // data that is not faulted still counts as connected, just with nothing to
                    // store.
                    if (msg.IsFaulted && msg.Data == null)
                    {
                        return AddressRelatedList.Disconnected;
                    }
                    if (msg.Data == null)
                    {
                        return AddressRelatedList.Connected;
                    }
                    // Rebuilds the reply time to whole seconds, so 12:30:05.750 becomes 12:30:05;
                    // this one value stamps both the block result and the measure.
                    var time = new DateTime(msg.Time.Year, msg.Time.Month, msg.Time.Day, msg.Time.Hour, msg.Time.Minute, msg.Time.Second);
                    var matrix = msg.GetMatrix();
                    var result = AddressRelatedList.Connected;
                    result.BlockResult = new Function73ResultBlocks() { Time = time };
                    result.BlockResult.Blocks.Add(new F73Block(msg.Data, 0));
                    var measure = new CustomMeasure { Time = time };
                    // One pass per channel in the multichannel matrix, all adding to the same
                    // measure.
                    foreach (var m in TransportMatrix.ParseMultichannel(matrix))
                    {
                        // The plain copies below are scaled by DataType, while the Original copies
                        // keep the raw header values. Keys 10 to 13, 18 and 20 to 23 therefore
                        // always hold raw readings, and keys 14 to 17 and 24 to 27 hold converted
                        // ones.
                        double peak = m.Header.Peak;
                        double rms = m.Header.Rms;
                        double f1 = m.Header.F1;
                        double f2 = m.Header.F2;
                        double peakOriginal = m.Header.Peak;
                        double rmsOriginal = m.Header.Rms;
                        double f1Original = m.Header.F1;
                        double f2Original = m.Header.F2;

                        double peakPrpd = m.Header.PeakPrpd;
                        double rmsPrpd = m.Header.RmsPrpd;
                        double f1Prpd = m.Header.F1Prpd;
                        double f2Prpd = m.Header.F2Prpd;
                        double peakPrpdOriginal = m.Header.PeakPrpd;
                        double rmsPrpdOriginal = m.Header.RmsPrpd;
                        double f1PrpdOriginal = m.Header.F1Prpd;
                        double f2PrpdOriginal = m.Header.F2Prpd;
                        double q02PrpdOriginal = m.Header.Q02Prpd;

                        double q02PrpdConverted = m.Header.Q02Prpd;
                        var countPrpd = 0d;
                        var prpsAppendix = m.GetPrpsAppendix();
                        // Without a PRPS appendix the pulse count stays 0. For example,
                        // ActualPulseCount 500, MaxCycle 100 and Freq 50 give 500 / (100 / 50) =
                        // 250.
                        if (prpsAppendix != null)
                        {
                            countPrpd = prpsAppendix.Header.ActualPulseCount / (prpsAppendix.Header.MaxCycle / m.Header.Freq);
                        }
                        double q02Original = m.Header.Q02;
                        var pdi = m.Header.PDI;
                        // The default key offset is 50 per channel, so channel 2 writes keys 101
                        // to 128. Data types 2 to 5 replace it with a fixed offset of 0, 50, 100
                        // or 150, ignoring the channel number.
                        var channelAdd = (uint)(m.Header.Channel * 50);
                        switch (m.Header.DataType)
                        {
                            // well typed values
                            case 0:
                                break;
                            // mca levels
                            case 1:
                                // Scales by 1000: a peak of 0.25 stays 0.25 under key 10 but is
                                // stored as 250 under key 14. Key 8 gets the scaled Q02, while key
                                // 1 keeps the raw one.
                                q02Original = m.Header.Q02 * 1000f;
                                peak *= 1000;
                                rms *= 1000;
                                f1 *= 1000;
                                f2 *= 1000;
                                q02PrpdConverted *= 1000;
                                peakPrpd *= 1000;
                                rmsPrpd *= 1000;
                                f1Prpd *= 1000;
                                f2Prpd *= 1000;
                                break;
                            // general
                            case 2:
                                channelAdd = 0;
                                break;
                            // pulse adjustable
                            case 3:
                                channelAdd = 50;
                                // Data types 3 to 6 zero pdi, so key 2 plus the offset reads 0 for
                                // them.
                                pdi = 0;
                                break;
                            // data substitution
                            case 4:
                                channelAdd = 100;
                                pdi = 0;
                                break;
                            // internal data
                            case 5:
                                channelAdd = 150;
                                pdi = 0;
                                break;
                            // Qm values
                            case 6:
                                // For Qm values the dBuV readings are converted to mV, and the
                                // Original copies stay in dBuV.
                                q02Original = StandardUnitConverter.ConvertDBuVToMv(m.Header.Q02);
                                peak = StandardUnitConverter.ConvertDBuVToMv(peak);
                                rms = StandardUnitConverter.ConvertDBuVToMv(rms);
                                f1 = StandardUnitConverter.ConvertDBuVToMv(f1);
                                f2 = StandardUnitConverter.ConvertDBuVToMv(f2);
                                q02PrpdConverted = StandardUnitConverter.ConvertDBuVToMv(q02PrpdOriginal);
                                peakPrpd = StandardUnitConverter.ConvertDBuVToMv(peakPrpd);
                                rmsPrpd = StandardUnitConverter.ConvertDBuVToMv(rmsPrpd);
                                f1Prpd = StandardUnitConverter.ConvertDBuVToMv(f1Prpd);
                                f2Prpd = StandardUnitConverter.ConvertDBuVToMv(f2Prpd);
                                pdi = 0;
                                break;
                        }
                        // Key 1 always takes the raw Q02 with four decimals, whatever the
                        // DataType; no value is written under key 9.
                        measure.Add(new KeyValuePair<uint, double>(1u + channelAdd, Math.Round(m.Header.Q02, 4)));
                        measure.Add(new KeyValuePair<uint, double>(2u + channelAdd, Math.Round(pdi, 1)));
                        measure.Add(new KeyValuePair<uint, double>(3u + channelAdd, Math.Round(m.Header.Count, 1)));
                        measure.Add(new KeyValuePair<uint, double>(4u + channelAdd, Math.Round(m.Header.Q02Trend, 2)));
                        measure.Add(new KeyValuePair<uint, double>(5u + channelAdd, Math.Round(m.Header.PdiTrend, 2)));
                        measure.Add(new KeyValuePair<uint, double>(6u + channelAdd, Math.Round(m.Header.Q02Jump, 1)));
                        measure.Add(new KeyValuePair<uint, double>(7u + channelAdd, Math.Round(m.Header.PdiJump, 1)));
                        measure.Add(new KeyValuePair<uint, double>(8u + channelAdd, Math.Round(q02Original, 6)));
                        measure.Add(new KeyValuePair<uint, double>(10u + channelAdd, Math.Round(peakOriginal, 3)));
                        measure.Add(new KeyValuePair<uint, double>(11u + channelAdd, Math.Round(rmsOriginal, 3)));
                        measure.Add(new KeyValuePair<uint, double>(12u + channelAdd, Math.Round(f1Original, 3)));
                        measure.Add(new KeyValuePair<uint, double>(13u + channelAdd, Math.Round(f2Original, 3)));
                        measure.Add(new KeyValuePair<uint, double>(14u + channelAdd, Math.Round(peak, 3)));
                        measure.Add(new KeyValuePair<uint, double>(15u + channelAdd, Math.Round(rms, 3)));
                        measure.Add(new KeyValuePair<uint, double>(16u + channelAdd, Math.Round(f1, 3)));
                        measure.Add(new KeyValuePair<uint, double>(17u + channelAdd, Math.Round(f2, 3)));
                        measure.Add(new KeyValuePair<uint, double>(18u + channelAdd, Math.Round(q02PrpdOriginal, 3)));
                        measure.Add(new KeyValuePair<uint, double>(19u + channelAdd, Math.Round(q02PrpdConverted, 3)));
                        measure.Add(new KeyValuePair<uint, double>(20u + channelAdd, Math.Round(peakPrpdOriginal, 3)));
                        measure.Add(new KeyValuePair<uint, double>(21u + channelAdd, Math.Round(rmsPrpdOriginal, 3)));
                        measure.Add(new KeyValuePair<uint, double>(22u + channelAdd, Math.Round(f1PrpdOriginal, 3)));
                        measure.Add(new KeyValuePair<uint, double>(23u + channelAdd, Math.Round(f2PrpdOriginal, 3)));
                        measure.Add(new KeyValuePair<uint, double>(24u + channelAdd, Math.Round(peakPrpd, 3)));
                        measure.Add(new KeyValuePair<uint, double>(25u + channelAdd, Math.Round(rmsPrpd, 3)));
                        measure.Add(new KeyValuePair<uint, double>(26u + channelAdd, Math.Round(f1Prpd, 3)));
                        measure.Add(new KeyValuePair<uint, double>(27u + channelAdd, Math.Round(f2Prpd, 3)));
                        measure.Add(new KeyValuePair<uint, double>(28u + channelAdd, Math.Round(countPrpd, 1)));

                        // NaN temperature or humidity is skipped. Keys 1000 to 1002 carry no
                        // channel offset, so every channel in the loop targets the same key.
                        if (!float.IsNaN(m.Header.ExternalTemperature))
                        {
                            measure.Add(new KeyValuePair<uint, double>(1000, Math.Round(m.Header.ExternalTemperature, 1)));
                        }
                        if (!float.IsNaN(m.Header.ExternalHumidity))
                        {
                            measure.Add(new KeyValuePair<uint, double>(1001, Math.Round(m.Header.ExternalHumidity, 1)));
                        }
                        measure.Add(new KeyValuePair<uint, double>(1002, m.Header.CurrentDatasetCount));
                    }
                    result.Measures.Add(measure);
                    return result;
                }
                throw new Exception(DeviceType + ": Unsupported connection type!");
            }
            catch (Exception exc)
            {
                // The error is logged under the device's UniqueId before Disconnected is reported.
                OutDebugMessage(exc, device.UniqueId);
                return AddressRelatedList.Disconnected;
            }
        }

        private static void OutDebugMessage(Exception exc, long device)
        {
            ServerLog.Instance.Write("DALNORIO: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device);
        }
    }
}
