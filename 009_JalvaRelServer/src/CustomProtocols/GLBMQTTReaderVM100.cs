/*
 * Turns RENVITOR-VM100 channel data into numbered measure values, 100 numbers per channel. Three
 * RMS values fill the first slots. When a channel carries a raw waveform, its spectrum is computed
 * and the acceleration near each multiple of 50 Hz up to 1000 Hz fills the following slots. Errors
 * in decoding or spectrum calculation are logged and skip only that channel's spectrum.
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
    /// Опрашивалка RENVITOR-VM100
    /// </summary>
    [HandlerDeviceType("RENVITOR-VM100", CustomProtocolHandlerType.Default)]
    public class GLBMQTTReaderVM100 : GLBMQTTReaderBase
    {
        /// <summary>
        /// тип устройства
        /// </summary>
        public override string DeviceType => "RENVITOR-VM100";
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
                // Channel 1 uses 101 to 103 for the RMS values and 104 to 123 for the twenty
                // spectrum points.
                uint paramNum = channel_data.Key * 100U;
                DeviceDataParameter wfp;
                foreach (KeyValuePair<string, DeviceDataParameter> p in channel_data.Value.Parameters)
                    switch (p.Key)
                    {
                        case "a-rms":
                            measure.Add(new KeyValuePair<uint, double>(1 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "v-rms":
                            measure.Add(new KeyValuePair<uint, double>(2 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                        case "d-rms":
                            measure.Add(new KeyValuePair<uint, double>(3 + paramNum, Math.Round(p.Value.GetDouble() ?? double.NaN, 3)));
                            break;
                    }
                if (channel_data.Value.Parameters.TryGetValue("w-f", out wfp))
                {
                    try
                    {
                        // Reads the bytes as 4-byte floats. A length that is not a multiple of
                        // four makes BlockCopy throw, and the catch below logs it.
                        float[] chData = new float[wfp.Data.Length / 4];
                        Buffer.BlockCopy(wfp.Data, 0, chData, 0, wfp.Data.Length);
                        if (channel_data.Value.Parameters.TryGetValue("s-r", out DeviceDataParameter sr))
                        {
                            // Without an s-r parameter no spectrum is computed. An s-r without a
                            // double value falls back to a rate of 1.
                            var sampleRate = (float)(sr.GetDouble() ?? 1);
                            VibrationSpectrumSet sp = VibrationCalculationTools.CalculateSpectrums(chData, sampleRate, true);
                            if (sp != null)
                            {
                                double step = sp.SpectrumStep;
                                // Bin i stands for i × SpectrumStep, so with a 12.5 Hz step bin 4
                                // is 50 Hz.
                                var values = sp.Acceleration.Select((v, i) => new
                                {
                                    freq = (i * step),
                                    val = v
                                }).ToList();
                                uint bPN = 0;
                                for (int hz = 50; hz <= 1000; hz += 50)
                                {
                                    // An error at one frequency ends the loop, so the remaining
                                    // frequencies are not written.
                                    try
                                    {
                                        uint bParamNum = (4U + bPN);
                                        // Takes the bin nearest to the target. Ties keep the lower
                                        // bin because OrderBy is stable.
                                        var curv = values.OrderBy(j => Math.Abs(j.freq - hz)).FirstOrDefault();
                                        // Only an empty spectrum gives null, and the slot counter
                                        // then does not advance.
                                        if (curv == null) continue;
                                        measure.Add(new KeyValuePair<uint, double>(bParamNum + paramNum, Math.Round(curv.val, 4)));
                                        // bPN advances only after a value was added, so the
                                        // written numbers stay contiguous.
                                        ++bPN;
                                    }
                                    catch { break; }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        OutDebugMessage(ex, deviceKey);
                    }
                }
            }
        }
    }
}
