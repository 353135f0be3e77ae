/*
 * Polls one DALNORIO device per call and turns its reply into numbered measurement values.
 * ReadData reads the address, port and device number from the device attributes. Query opens a
 * channel connection when attribute 22 is present and a direct connection otherwise, and returns
 * one transport message. ReadData keeps the raw payload as a single block and parses the matrix
 * channel by channel into one CustomMeasure, picking the number range and unit scaling from each
 * channel's data type. The per-channel lock objects are static and shared by all instances, and
 * any exception becomes a log entry and a Disconnected result.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.IO.F73;
using DALNORIO.Data;
using DALNORIO.Data.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Опроашвалка DALNORIO-модулей
    /// </summary>
    [HandlerDeviceType("DALNORIO", CustomProtocolHandlerType.Default)]
    public class DALNORIODeviceReader : ICustomProtocolHandler
    {
        /// <summary>
        /// через сколько таймаут
        /// </summary>
        public TimeSpan QueryTimeout { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// объект синхронизации
        /// </summary>
        public static object MainLock { get; } = new object();
        /// <summary>
        /// объект синхронизации для каналов
        /// </summary>
        public static ConcurrentDictionary<string, object> ChannelLock { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// выполнить запрос
        /// </summary>
        /// <param name="device">прибор</param>
        /// <param name="ip">адрес</param>
        /// <param name="port">порт</param>
        /// <param name="deviceId">номер</param>
        /// <param name="readFrom">время опроса</param>
        /// <returns></returns>
        private TransportMessage Query(DB.DeviceInfo device, string ip, string port, string deviceId, DateTime readFrom)
        {
            // Keeps the tick count but marks the time as Local, so the wall-clock value sent to
            // the device does not depend on the Kind the caller passed.
            DateTime readFromData = new DateTime(readFrom.Ticks, DateTimeKind.Local);
            // The attribute 22 string is both the lock key and, through Convert.ToUInt64, the
            // channel number, so a non-numeric value throws and ReadData reports Disconnected.
            if (device.Attributes.TryGetValue(22u, out string chId))
            {
                object cLock = null;
                // MainLock makes the lookup and the insert a single step, so two threads meeting
                // the same channel id for the first time cannot each create and use a different
                // lock object.
                lock (MainLock)
                    if (!ChannelLock.TryGetValue(chId, out cLock))
                    {
                        cLock = new object();
                        ChannelLock.TryAdd(chId, cLock);
                    }
                // The per-channel lock is held for the whole connect, query and dispose sequence,
                // so only one query at a time runs over a given channel id while different ids run
                // in parallel.
                lock (cLock)
                    using (var c = new DALNORIOServerConnectionChannel(Convert.ToUInt64(chId), ip, Convert.ToInt32(port)))
                    {
                        // The channel is started before ActualConnection is used, and the using
                        // block disposes it whether the query returns or throws.
                        c.Start();
                        return c.ActualConnection.Query(deviceId, readFromData, QueryTimeout.TotalMilliseconds);
                    }
            }
            // Without attribute 22 a direct connection is opened and disposed for each query, and
            // no lock is taken on this path.
            using (var c = new DALNORIOServerConnection(ip, Convert.ToInt32(port)))
                return c.Query(deviceId, readFromData, QueryTimeout.TotalMilliseconds);
        }
        /// <summary>
        /// считать
        /// </summary>
        /// <param name="device">устройство</param>
        /// <param name="readFrom">время опроса</param>
        /// <param name="configCrc">CRC конфигурации</param>
        /// <returns>список адрессных значений</returns>
        public AddressRelatedList ReadData(DB.DeviceInfo device, DateTime readFrom, int configCrc)
        {
            // Every failure below ends in the catch, which logs it and returns Disconnected
            // instead of rethrowing: missing attributes, unparsable port or channel numbers, and
            // parsing errors.
            try
            {
                if (device.Attributes.TryGetValue(2u, out string ip) &&
                    device.Attributes.TryGetValue(3u, out string port) &&
                    device.Attributes.TryGetValue(21u, out string deviceId))
                {
                    TransportMessage tm = Query(device, ip, port, deviceId, readFrom);
                    // A faulted reply without data counts as a lost connection. A reply without
                    // data that is not faulted is reported as Connected with no measures.
                    if (tm.IsFaulted && tm.Data == null) return AddressRelatedList.Disconnected;
                    if (tm.Data == null) return AddressRelatedList.Connected;
                    // Rebuilding the time from its parts drops fractions of a second, so
                    // 12:30:15.874 becomes 12:30:15. This time stamps both the block result and
                    // the measure.
                    DateTime time = new DateTime(tm.Time.Year, tm.Time.Month, tm.Time.Day, tm.Time.Hour, tm.Time.Minute, tm.Time.Second);
                    TransportMatrix tx = tm.GetMatrix();
                    AddressRelatedList result = AddressRelatedList.Connected;
                    result.BlockResult = new Function73ResultBlocks { Time = time };
                    result.BlockResult.Blocks.Add(new F73Block(tm.Data));
                    // One CustomMeasure collects the values of every channel in the matrix and is
                    // added to the result once, after the loop.
                    CustomMeasure csm = new CustomMeasure { Time = time };
                    foreach (var data in TransportMatrix.ParseMultichannel(tx))
                    {
                        // The variables are copies of only two header sets: the rms and rms*Prpd
                        // groups copy Peak, Rms, F1 and F2, and the peakPrpd and spec groups copy
                        // the *Prpd fields. The switch can then rescale one copy while the other
                        // is written unchanged.
                        double rmsPeak = data.Header.Peak, rmsRms = data.Header.Rms, rmsF1 = data.Header.F1, rmsF2 = data.Header.F2;
                        double rmsPeakPrpd = data.Header.Peak, rmsRmsPrpd = data.Header.Rms, rmsF1Prpd = data.Header.F1, rmsF2Prpd = data.Header.F2;
                        double peakPrpd = data.Header.PeakPrpd, rmsPrpd = data.Header.RmsPrpd, f1Prpd = data.Header.F1Prpd, f2Prpd = data.Header.F2Prpd;
                        double specPeakPrpd = data.Header.PeakPrpd, specRmsPrpd = data.Header.RmsPrpd, specF1Prpd = data.Header.F1Prpd, specF2Prpd = data.Header.F2Prpd;
                        // se takes the same Q02Prpd value as q02Prpd but is never rescaled, so
                        // slot 18 keeps the raw value while slot 19 may be converted.
                        double q02Prpd = data.Header.Q02Prpd, se = data.Header.Q02Prpd, enrichPulseCount = 0;
                        PrpsAppendix pa = data.GetPrpsAppendix();
                        // Stays 0 without a PRPS appendix. With ActualPulseCount 200, MaxCycle 100
                        // and Freq 50 it is 200 / (100 / 50) = 100.
                        if (pa != null) enrichPulseCount = pa.Header.ActualPulseCount / (pa.Header.MaxCycle / data.Header.Freq);
                        double q2 = data.Header.Q02, pdi = data.Header.PDI;
                        // By default each channel gets a block of 50 numbers, so channel 2 writes
                        // 101 to 128. Cases 0x02 to 0x05 below replace this offset.
                        uint offSet = data.Header.Channel * 50U;
                        switch (data.Header.DataType)
                        {
                            // Multiplies q2 and the PRPD copies by 1000, so Q02 0.0123 gives 12.3
                            // in slot 8. Slot 1 and slots 10 to 13 stay unscaled, and the
                            // channel-based offset is kept.
                            case 0x01://Уровень мВ
                                q2 = data.Header.Q02 * 1000f;
                                rmsPeakPrpd *= 1000; rmsRmsPrpd *= 1000; rmsF1Prpd *= 1000; rmsF2Prpd *= 1000;
                                q02Prpd *= 1000;
                                specPeakPrpd *= 1000; specRmsPrpd *= 1000; specF1Prpd *= 1000; specF2Prpd *= 1000;
                                break;
                            // Types 0x02 to 0x05 use fixed offsets of 0, 50, 100 and 150 whatever
                            // the channel number, so two channels of the same type write to the
                            // same numbers.
                            case 0x02://Уровень дБмВ
                                offSet = 0;
                                break;
                            case 0x03://Уровень дБкВ
                                offSet = 50;
                                pdi = 0;
                                break;
                            case 0x04://Уровень дБВ
                                offSet = 100;
                                pdi = 0;
                                break;
                            case 0x05://Напряженность, дБ×мкВ/м
                                offSet = 150;
                                pdi = 0;
                                break;
                            case 0x06://Уровень дБмкВ
                                // Converts from dBµV to mV. Slots 14 to 17 are computed from the
                                // unconverted Peak, Rms, F1 and F2 copies, and the channel-based
                                // offset stays.
                                q2 = StandardUnitConverter.ConvertDBuVToMv(data.Header.Q02);
                                rmsPeakPrpd = StandardUnitConverter.ConvertDBuVToMv(rmsPeak);
                                rmsRmsPrpd = StandardUnitConverter.ConvertDBuVToMv(rmsRms);
                                rmsF1Prpd = StandardUnitConverter.ConvertDBuVToMv(rmsF1);
                                rmsF2Prpd = StandardUnitConverter.ConvertDBuVToMv(rmsF2);
                                q02Prpd = StandardUnitConverter.ConvertDBuVToMv(q02Prpd);
                                specPeakPrpd = StandardUnitConverter.ConvertDBuVToMv(specPeakPrpd);
                                specRmsPrpd = StandardUnitConverter.ConvertDBuVToMv(specRmsPrpd);
                                specF1Prpd = StandardUnitConverter.ConvertDBuVToMv(specF1Prpd);
                                specF2Prpd = StandardUnitConverter.ConvertDBuVToMv(specF2Prpd);
                                pdi = 0;
                                break;
                        }
                        // Slot 1 always holds the raw Q02 rounded to 4 places, while slot 8 holds
                        // q2 after any unit change. Number 9 is never written.
                        csm.Add(new KeyValuePair<uint, double>(1 + offSet, Math.Round(data.Header.Q02, 4)));
                        csm.Add(new KeyValuePair<uint, double>(2 + offSet, Math.Round(pdi, 1)));
                        csm.Add(new KeyValuePair<uint, double>(3 + offSet, Math.Round(data.Header.Count, 1)));
                        csm.Add(new KeyValuePair<uint, double>(4 + offSet, Math.Round(data.Header.Q02Trend, 2)));
                        csm.Add(new KeyValuePair<uint, double>(5 + offSet, Math.Round(data.Header.PdiTrend, 2)));
                        csm.Add(new KeyValuePair<uint, double>(6 + offSet, Math.Round(data.Header.Q02Jump, 1)));
                        csm.Add(new KeyValuePair<uint, double>(7 + offSet, Math.Round(data.Header.PdiJump, 1)));
                        csm.Add(new KeyValuePair<uint, double>(8 + offSet, Math.Round(q2, 6)));
                        csm.Add(new KeyValuePair<uint, double>(10 + offSet, Math.Round(rmsPeak, 3)));
                        csm.Add(new KeyValuePair<uint, double>(11 + offSet, Math.Round(rmsRms, 3)));
                        csm.Add(new KeyValuePair<uint, double>(12 + offSet, Math.Round(rmsF1, 3)));
                        csm.Add(new KeyValuePair<uint, double>(13 + offSet, Math.Round(rmsF2, 3)));
                        csm.Add(new KeyValuePair<uint, double>(14 + offSet, Math.Round(rmsPeakPrpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(15 + offSet, Math.Round(rmsRmsPrpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(16 + offSet, Math.Round(rmsF1Prpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(17 + offSet, Math.Round(rmsF2Prpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(18 + offSet, Math.Round(se, 3)));
                        csm.Add(new KeyValuePair<uint, double>(19 + offSet, Math.Round(q02Prpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(20 + offSet, Math.Round(peakPrpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(21 + offSet, Math.Round(rmsPrpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(22 + offSet, Math.Round(f1Prpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(23 + offSet, Math.Round(f2Prpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(24 + offSet, Math.Round(specPeakPrpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(25 + offSet, Math.Round(specRmsPrpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(26 + offSet, Math.Round(specF1Prpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(27 + offSet, Math.Round(specF2Prpd, 3)));
                        csm.Add(new KeyValuePair<uint, double>(28 + offSet, Math.Round(enrichPulseCount, 1)));
                        // Numbers 1000 to 1002 get no channel offset, so each channel in the
                        // matrix adds its own values under the same numbers. Temperature and
                        // humidity are added only when they are not NaN.
                        if (!float.IsNaN(data.Header.ExternalTemperature)) csm.Add(new KeyValuePair<uint, double>(1000, Math.Round(data.Header.ExternalTemperature, 1)));
                        if (!float.IsNaN(data.Header.ExternalHumidity)) csm.Add(new KeyValuePair<uint, double>(1001, Math.Round(data.Header.ExternalHumidity, 1)));
                        csm.Add(new KeyValuePair<uint, double>(1002, data.Header.CurrentDatasetCount));
                    }
                    result.Measures.Add(csm);
                    return result;
                }
                // Reached only when attribute 2, 3 or 21 is missing, and the catch turns it into a
                // log entry and Disconnected.
                throw new Exception(DeviceType + ": Unsupported connection type!");
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex, device.UniqueId);
                return AddressRelatedList.Disconnected;
            }
        }
        /// <summary>
        /// типо устройства
        /// </summary>
        public string DeviceType => "DALNORIO";
        /// <summary>
        /// можно конвертировать значения
        /// </summary>
        public bool CanConvertValue => false;
        /// <summary>
        /// тип протокола
        /// </summary>
        public CustomProtocolHandlerType Type => CustomProtocolHandlerType.Default;
        /// <summary>
        /// код протокола
        /// </summary>
        public string ProtocolId => null;
        /// <summary>
        /// вывести сообщение об ошибке
        /// </summary>
        /// <param name="exc">исключение</param>
        /// <param name="device">прибор</param>
        private static void OutDebugMessage(Exception exc, uint device)
        {
            // Writes the full exception text with its stack trace under the DataRead type and
            // Error group, tagged with the device id.
            ServerLog.Instance.Write("DALNORIO: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device);
        }
    }
}
