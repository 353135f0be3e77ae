/*
 * Turns stored measurements into partial discharge processor data for reports. EnumeratePdData
 * lazily wraps each measurement, and its selector later calls LoadData. LoadData reads the raw
 * blocks through LoadBlocks, builds signals and per-channel values through LoadDevice, then
 * attaches the raw measurement and has BaseParameterFeedbackPD parse its custom block. An unusable
 * measurement makes a step return null or false, and header parameters loaded on the way are
 * cached on the MeasureInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using static JalvaRel.Data.DefaultHandlers;
using JalvaRel.PdExpert;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;

namespace Privilix.Portable.Reporting
{
    public class DevicePdDataConverter
    {
        /// <summary>
        /// Nothing is read here: the sequence is deferred, and each element only carries the
        /// measurement as Args and Source until a consumer invokes Selector.
        /// </summary>
        public static IEnumerable<AsyncProcessorData> EnumeratePdData(IEnumerable<MeasureInfo> data, bool matrixAllowed, Func<object, ReportChannelParameters> channelParameterSelector)
        {
            foreach (var info in data)
            {
                yield return new AsyncProcessorData { Args = info, Selector = s => LoadData(s, matrixAllowed), Source = info, ChannelParameterSelector = channelParameterSelector };
            }
        }

        /// <summary>
        /// Returns null when the blocks cannot be read, when there is no header block, when neither
        /// pulse nor matrix data was found, or when LoadDevice rejects the measurement type.
        /// </summary>
        public static SetPdProcessorData LoadData(object state, bool matrixAllowed)
        {
            var info = state as MeasureInfo;

            DeviceMeasurement.Block header;
            List<byte[]> pulses;
            DeviceMeasurement measure;
            byte[] matrix;
            if (!LoadBlocks(info, matrixAllowed, out header, out pulses, out measure, out matrix))
            {
                return null;
            }

            // At least one pulse block or a matrix is needed; for example, two pulse blocks and no
            // matrix pass, while no pulse blocks with matrixAllowed false fail.
            bool hasMeasure = (pulses != null && pulses.Count > 0) || matrix != null;
            if (header == null || !hasMeasure)
            {
                return null;
            }

            // The device type comes from the device owning the measurement's parent folder and
            // selects which header parameter ids LoadDevice reads.
            var item = LoadDevice(info, header, pulses, matrix, info.Parent.ParentDevice.Type, matrixAllowed);
            if (item == null)
            {
                return null;
            }
            // RawData is attached only after LoadDevice returned an item, so a null result never
            // carries the loaded measurement.
            item.RawData = measure;

            BaseParameterFeedbackPD.ParseCustomBlock(item.Device, measure);
            return item;
        }

        /// <summary>
        /// Only the HF, HFUHF, UHF, TDR and HFTDR types produce a filled item, and any other type
        /// yields null. An exception yields an empty item instead of null.
        /// </summary>
        private static SetPdProcessorData LoadDevice(MeasureInfo measure, DeviceMeasurement.Block header, List<byte[]> pulse, byte[] matrix, string deviceType, bool matrixAllowed)
        {
            try
            {
                var item = new SetPdProcessorData
                {
                    Device = Items.GetSignals(deviceType, header.GetData(), pulse, null, null, matrix, null),
                    Time = measure.Time
                };
                // Without signals no channels can be mapped, so the item is returned with only
                // Time set.
                if (item.Device == null) { return item; }

                // Loaded once and cached on the measurement, so later calls reuse the same header
                // parameters.
                if (measure.HeaderParameters == null)
                {
                    measure.HeaderParameters = measure.LoadHeaderParameters();
                }

                var voltage = measure.Type == MeasureType.HF;
                if (voltage || measure.Type == MeasureType.HFUHF || measure.Type == MeasureType.UHF || measure.Type == MeasureType.TDR || measure.Type == MeasureType.HFTDR)
                {
                    switch (deviceType)
                    {
                        case "TDMM3F":
                            // TDMM3F keeps temperature and humidity under ids 2006 and 2010, while
                            // the default branch reads 2001 and 2002; a missing parameter leaves
                            // the property unset.
                            var xtemperature = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == 2006);
                            var xhumidity = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == 2010);
                            if (xtemperature != null)
                            {
                                item.Temperature = xtemperature.Value;
                            }
                            if (xhumidity != null)
                            {
                                item.Humidity = xhumidity.Value;
                            }

                            // When matrix data is allowed and any matrix row is enabled, the
                            // matrix alone supplies the values: HF rows give PDI, the others
                            // Energy, and channel header parameters are skipped.
                            if (matrixAllowed && item.Device.Matrix != null)
                            {
                                if (item.Device.Matrix.Any(m => m.IsEnabled))
                                {
                                    foreach (var matrixRow in item.Device.Matrix.Where(i => i.IsEnabled))
                                    {
                                        if (matrixRow.IsHf)
                                        {
                                            item.Pdi.Add(matrixRow.Channel, matrixRow.PDI);
                                        }
                                        else
                                        {
                                            item.Pdi.Add(matrixRow.Channel, matrixRow.Energy);
                                        }
                                    }
                                    return item;
                                }
                            }
                            // Fallback: each enabled channel takes the header parameter with id 0
                            // if it is HF, or 100 otherwise, with the same channel number;
                            // channels without one get no entry.
                            foreach (var channel in item.Device.Where(c => c.IsEnabled))
                            {
                                var param = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == (channel.IsHF ? 0 : 100) && p.Channel == channel.Number);
                                if (param != null)
                                {
                                    item.Pdi.Add(channel.Number, param.Value);
                                }
                            }
                            return item;
                        // DIMLOC reads no temperature or humidity and falls through to the loop
                        // after the switch.
                        case "DIMLOC":
                            break;
                        default:
                            var temperature = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == 2001);
                            var humidity = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == 2002);
                            if (temperature != null)
                            {
                                item.Temperature = temperature.Value;
                            }
                            if (humidity != null)
                            {
                                item.Humidity = humidity.Value;
                            }

                            if (matrixAllowed && item.Device.Matrix != null)
                            {
                                if (item.Device.Matrix.Any(m => m.IsEnabled))
                                {
                                    foreach (var matrixRow in item.Device.Matrix.Where(i => i.IsEnabled))
                                    {
                                        if (matrixRow.IsHf)
                                        {
                                            item.Pdi.Add(matrixRow.Channel, matrixRow.PDI);
                                        }
                                        else
                                        {
                                            item.Pdi.Add(matrixRow.Channel, matrixRow.Energy);
                                        }
                                    }
                                    return item;
                                }
                            }

                            foreach (var channel in item.Device.Where(c => c.IsEnabled))
                            {
                                var vSrc = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == (channel.IsHF ? 0 : 100) && p.Channel == channel.Number);
                                if (vSrc != null)
                                {
                                    item.Pdi.Add(channel.Number, vSrc.Value);
                                }
                            }
                            return item;
                    }
                    // Each enabled channel receives the first parameter with id 100, without
                    // matching the channel number.
                    foreach (var channel in item.Device.Where(c => c.IsEnabled))
                    {
                        var vSrc = measure.HeaderParameters.Parameters.FirstOrDefault(p => p.Id == 100);
                        if (vSrc != null)
                        {
                            item.Pdi.Add(channel.Number, vSrc.Value);
                        }
                    }
                    return item;
                }

                return null;
            }
            catch (Exception)
            {
                // Any failure yields an empty item rather than null, so LoadData continues with
                // it.
                return new SetPdProcessorData();
            }
        }

        /// <summary>
        /// Every out parameter is cleared before the try block, so a false return leaves them all
        /// null.
        /// </summary>
        private static bool LoadBlocks(MeasureInfo info, bool matrixAllowed, out DeviceMeasurement.Block header, out List<byte[]> pulse, out DeviceMeasurement measure, out byte[] matrix)
        {
            matrix = null;
            measure = null;
            header = null;
            pulse = null;

            try
            {
                var blockSelector = PulseBlockTypeHelper.GetPulseBlockTypes(info);
                measure = DeviceMeasurement.LoadUnlocked(info);
                // The header is the first block of type 0, and pulses are every block of this
                // measurement's pulse type. The matrix is the first block of the matrix type, and
                // it is read only when matrixAllowed is true.
                header = measure.Blocks.FirstOrDefault(b => b.Type == 0);
                pulse = measure.Blocks.Where(b => b.Type == blockSelector.Pulse).Select(b => b.GetData()).ToList();
                if (matrixAllowed)
                {
                    matrix = measure.Blocks.Where(b => b.Type == blockSelector.Matrix).Select(b => b.GetData()).FirstOrDefault();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
