/*
 * Handles RENVITOR-CB100 data in two steps on top of the shared base reader. BeforeSave moves
 * every reference waveform parameter (the -crw names) out of the incoming dataset into a separate
 * one. It merges that set into a dataset stored in the database under a per-device key, then
 * passes the remaining data to the base implementation. ProcessData maps named parameters of each
 * channel to numbered measure values, 50 numbers per channel. Reading and saving the stored
 * waveforms never throw: read failures give an empty dataset and save failures are dropped.
 */
using RENVITOR.Data.Dataset;
using RENVITOR.DataReader;
using RENVITOR.DataReader.Standard;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.CustomProtocols
{
    /// <summary>
    /// Опрашивалка RENVITOR-CB100
    /// </summary>
    [HandlerDeviceType("RENVITOR-CB100", CustomProtocolHandlerType.Default)]
    public class GLBMQTTReaderCB100 : GLBMQTTReaderBase
    {
        /// <summary>
        /// тип устройства
        /// </summary>
        public override string DeviceType => "RENVITOR-CB100";
        /// <summary>
        /// загружает обучающие осциллограммы из БД
        /// </summary>
        /// <param name="key">ключ</param>
        /// <returns>данные</returns>
        private static DeviceData LoadExistingReferenceWaveforms(string key)
        {
            try
            {
                // A key with no stored bytes and any read or parse error both give an empty
                // dataset. A damaged stored entry is then overwritten by one that holds only the
                // newly merged channels.
                byte[] data = DB.SqlCommands.GetStoredData(key);
                if (data != null)
                    return DeviceData.Parse(data);
                return new DeviceData();
            }
            catch
            {
                return new DeviceData();
            }
        }
        /// <summary>
        /// попытка сохранить базовую осциллограмму, если надо
        /// </summary>
        /// <param name="data">данные осциллограмы</param>
        /// <param name="deviceKey">ключ прибора</param>
        private static void TrySaveBaseWaveform(DeviceData data, long deviceKey)
        {
            try
            {
                // The storage key comes from the device key, so each device keeps one reference
                // dataset that is updated on every save.
                string key = Data.PrivilixConstants.DataStore.RenvitorMqttReferenceFile(deviceKey);
                DeviceData existing = LoadExistingReferenceWaveforms(key);
                // For each channel and parameter name the new value replaces the stored one, and
                // stored parameters absent from the new data are kept. For example, a stored
                // cb-oc-crw and cb-cc-crw plus a new cb-oc-crw leave the new cb-oc-crw and the old
                // cb-cc-crw.
                foreach (KeyValuePair<ushort, DeviceDataChannel> keyValuePair in data.Channels)
                {
                    DeviceDataChannel dest = existing.GetOrCreate(keyValuePair.Key);
                    foreach (KeyValuePair<string, DeviceDataParameter> keyValuePair2 in keyValuePair.Value.Parameters)
                        if (dest.Parameters.ContainsKey(keyValuePair2.Key))
                            dest.Parameters[keyValuePair2.Key] = keyValuePair2.Value;
                        else dest.Parameters.Add(keyValuePair2.Key, keyValuePair2.Value);
                }
                // The whole merged dataset is serialized and written back. Exceptions are
                // swallowed, so a failed save does not stop BeforeSave from passing the data on.
                DB.SqlCommands.SetStoredData(key, existing.ToByteArray(), key);
            }
            catch { }
        }
        /// <summary>
        /// извлечь эталонные осциллограммы
        /// </summary>
        /// <param name="data">исходные данные</param>
        /// <param name="referenceWaveformDataset">исходные данные после изъятия эталонов</param>
        /// <returns>true - если что-то было извлечено</returns>
        private static bool ExtractReferenceWaveforms(DeviceData data, out DeviceData referenceWaveformDataset)
        {
            // Stays null until the first matching parameter appears, which is what the return
            // value tests.
            referenceWaveformDataset = null;
            // Parameters are read from a ToList snapshot because matches are removed from the live
            // dictionary inside the loop, which would break a direct enumeration.
            foreach (KeyValuePair<ushort, DeviceDataChannel> keyValuePair in data.Channels)
                foreach (KeyValuePair<string, DeviceDataParameter> dp in keyValuePair.Value.Parameters.ToList())
                {
                    switch (dp.Key)
                    {
                        case "cb-oc-crw":
                        case "cb-cc-crw":
                        case "cb-em-crw":
                        case "cb-bo-crw":
                        case "cb-bc-crw":
                        case "cb-bo-crw-a":
                        case "cb-bo-crw-b":
                        case "cb-bo-crw-c":
                        case "cb-bc-crw-a":
                        case "cb-bc-crw-b":
                        case "cb-bc-crw-c":
                            // A match is copied under the same channel number into the extracted
                            // dataset and removed from the input, so the caller's object is
                            // changed in place.
                            if (referenceWaveformDataset == null)
                                referenceWaveformDataset = new DeviceData();
                            DeviceDataChannel dest = referenceWaveformDataset.GetOrCreate(keyValuePair.Key);
                            if (!dest.Parameters.ContainsKey(dp.Key)) dest.Parameters.Add(dp.Key, dp.Value);
                            if (keyValuePair.Value.Parameters.ContainsKey(dp.Key))
                                keyValuePair.Value.Parameters.Remove(dp.Key);
                            break;
                    }
                }
            return referenceWaveformDataset != null;
        }
        /// <summary>
        /// вызывается перед сохранением данных
        /// </summary>
        /// <param name="data">данные</param>
        /// <param name="deviceKey">ключ прибора</param>
        /// <returns>данные после обработки</returns>
        public override DeviceData BeforeSave(DeviceData data, long deviceKey)
        {
            // Extraction runs before the base save, so the base receives data without the
            // reference waveform parameters.
            if (ExtractReferenceWaveforms(data, out DeviceData wbd))
                TrySaveBaseWaveform(wbd, deviceKey);
            return base.BeforeSave(data, deviceKey);
        }

        /// <summary>
        /// обработать данные
        /// </summary>
        /// <param name="data">данные</param>
        /// <param name="measure">данне измерений для записи в БД</param>
        /// <param name="deviceKey">уникальный номер прибора</param>
        protected override void ProcessData(DeviceData data, CustomMeasure measure, long deviceKey)
        {
            foreach (KeyValuePair<ushort, DeviceDataChannel> channel_data in data.Channels)
            {
                // Channel 3 gives 150, so its cb-oc-c is written as 152.
                uint paramNum = channel_data.Key * 50U;
                // Names not listed in the switch add nothing.
                foreach (KeyValuePair<string, DeviceDataParameter> p in channel_data.Value.Parameters)
                    switch (p.Key)
                    {
                        // cb-oc-t, cb-cc-t, cb-em-av, cb-b-rms, cb-t and cb-mc-a all use slot 1.
                        // If a channel carries more than one of them, each is added under the same
                        // number.
                        case "cb-oc-t":
                            // A parameter without a double value is written as NaN, and rounding
                            // leaves NaN unchanged.
                            measure.Add(new KeyValuePair<uint, double>(1 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-oc-c":
                            measure.Add(new KeyValuePair<uint, double>(2 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-oc-cp":
                            measure.Add(new KeyValuePair<uint, double>(3 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-cc-t":
                            measure.Add(new KeyValuePair<uint, double>(1 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        // Slots 2 and 3 are crossed between groups: cb-oc-c is 2 and cb-oc-cp is
                        // 3, but cb-cc-cp is 2 and cb-cc-c is 3.
                        case "cb-cc-cp":
                            measure.Add(new KeyValuePair<uint, double>(2 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-cc-c":
                            measure.Add(new KeyValuePair<uint, double>(3 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-cc-lc":
                            measure.Add(new KeyValuePair<uint, double>(4 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-em-av":
                            measure.Add(new KeyValuePair<uint, double>(1 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-em-wc":
                            measure.Add(new KeyValuePair<uint, double>(2 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-em-cp":
                            measure.Add(new KeyValuePair<uint, double>(3 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-em-sest":
                            measure.Add(new KeyValuePair<uint, double>(4 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-b-rms":
                            measure.Add(new KeyValuePair<uint, double>(1 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-t":
                            measure.Add(new KeyValuePair<uint, double>(1 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "cb-h":
                            measure.Add(new KeyValuePair<uint, double>(2 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        // From here on values are stored without rounding.
                        case "cb-mc-a":
                            measure.Add(new KeyValuePair<uint, double>(1 + paramNum, p.Value.GetDouble() ?? double.NaN));
                            break;
                        case "cb-sat-a":
                            measure.Add(new KeyValuePair<uint, double>(2 + paramNum, p.Value.GetDouble() ?? double.NaN));
                            break;
                        case "cb-ca-a":
                            measure.Add(new KeyValuePair<uint, double>(3 + paramNum, p.Value.GetDouble() ?? double.NaN));
                            break;
                        case "cb-ac-a":
                            measure.Add(new KeyValuePair<uint, double>(4 + paramNum, p.Value.GetDouble() ?? double.NaN));
                            break;
                        case "cb-sp":
                            measure.Add(new KeyValuePair<uint, double>(5 + paramNum, p.Value.GetDouble() ?? double.NaN));
                            break;
                    }
            }
        }
    }
}
