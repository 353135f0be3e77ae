/*
 * Merges the averaged PRPD tables of one decimation bucket into a single table for MDR, CDR,
 * GIS-DM and PDAnalyzer devices. Merge gets the base table and the tables to merge through
 * GetMergeList. It sums each channel's phase-amplitude grids onto a common amplitude range and
 * averages the channel's parameters weighted by PRPDAvgs. It then writes the header and sparse
 * grids back into the base's Type 4 source block. When the device's optimizer allows LZMA, it
 * returns one packed Type 3 record.
 */
using JalvaRel.Data;
using static JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Server.PostProcessors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JalvaRel.Server.Decimation
{
    class GISDMMergePlugin : BaseMergePlugin
    {
        public override string[] DeviceTypes { get; } = new[] { "MDR", "CDR", "GIS-DM", "PDAnalyzer" };

        protected override List<DeviceDecimationData> Merge(
            DeviceDecimationDataSeparated source)
        {
            // GetMergeList gets the channel count, both resolutions and each channel's packed size
            // from these selectors; if it fails, nothing is merged and null is returned.
            if (!GetMergeList(
                source,
                out IntermediatePrpd<stAvgPDTables> baseData,
                out List<IntermediatePrpd<stAvgPDTables>> mergeList,
                (h) => h.PDTableParam.Length,
                (h) => h.PRPDTablePhaseResolution,
                (h) => h.PRPDTableAmplResolution,
                (h, i) => h.PDTableParam[i].PRPDPackedSize)) { return null; }

            var allData = mergeList.ToList();

            // The base table joins the list so that its own grids and parameters count in the
            // sums.
            allData.Add(baseData);

            var resolutionPhase = baseData.Header.PRPDTablePhaseResolution;
            var resolutionATT = baseData.Header.PRPDTableAmplResolution;
            var baseHeader = baseData.Header;

            var finalChannels = new List<uint[,]>();

            for (int i = 0; i < baseData.Header.PDTableParam.Length; ++i)
            {
                var finalData = new uint[resolutionPhase, resolutionATT];
                finalChannels.Add(finalData);
                var cparam = baseHeader.PDTableParam[i];

                // A channel that is off in every table keeps a zero grid and its base parameters
                // unchanged.
                if (allData.Select(j => j.Header.PDTableParam[i]).Any(j => j.On > 0))
                {
                    // The common range spans the lowest Min and the highest Max of the active
                    // tables only.
                    float min = allData.Select(j => j.Header.PDTableParam[i]).Where(j => j.On > 0).Min(j => j.Min);
                    float max = allData.Select(j => j.Header.PDTableParam[i]).Where(j => j.On > 0).Max(j => j.Max);

                    double averages = 0;
                    double amp = 0;
                    double q02mv = 0;
                    double pdi = 0;
                    double energy = 0;

                    // для одного канала берем все pdTable в которых он был и мержим их - все PRPD медленно но верно в одном большом наборе.
                    foreach (var pd in allData)
                    {
                        if (pd.Header.PDTableParam[i].On == 0) continue;

                        // Each parameter is weighted by its table's PRPDAvgs: tables with 10 and
                        // 30 averages and amplitudes 2 and 4 give (20 + 120) / 40 = 3.5 after the
                        // divisions below.
                        averages += pd.Header.PDTableParam[i].PRPDAvgs;
                        amp += pd.Header.PDTableParam[i].Amplitude * pd.Header.PDTableParam[i].PRPDAvgs;
                        pdi += pd.Header.PDTableParam[i].PDI * pd.Header.PDTableParam[i].PRPDAvgs;
                        energy += pd.Header.PDTableParam[i].Energy * pd.Header.PDTableParam[i].PRPDAvgs;
                        q02mv += pd.Header.PDTableParam[i].Q02mV * pd.Header.PDTableParam[i].PRPDAvgs;

                        for (int phase = 0; phase < resolutionPhase; ++phase)
                        {
                            for (int att = 0; att < resolutionATT; ++att)
                            {
                                if (pd.Channels[i][phase, att] <= 0) continue;
                                // Each nonzero cell's amplitude index goes through Scale from this
                                // table's Min..Max and then into the common min..max, so grids
                                // with different ranges add into shared cells; the phase index is
                                // kept.
                                var actualATT = Scale(att, 0, resolutionATT - 1, pd.Header.PDTableParam[i].Min, pd.Header.PDTableParam[i].Max);
                                var desiredATT = (int)Math.Round(Scale(actualATT, min, max, 0, resolutionATT - 1));
                                finalData[phase, desiredATT] += pd.Channels[i][phase, att];
                            }
                        }
                    }

                    amp /= averages;
                    pdi /= averages;
                    energy /= averages;
                    q02mv /= averages;

                    cparam.Amplitude = (float)amp;
                    cparam.Q02mV = (float)q02mv;
                    cparam.PDI = (float)pdi;
                    cparam.Energy = (float)energy;
                    cparam.Min = min;
                    cparam.Max = max;
                    // The summed averages become the channel's new average count, and the packed
                    // size is four bytes per counted cell, matching the phase byte, amplitude byte
                    // and 16-bit count written below.
                    cparam.PRPDAvgs = (uint)Math.Round(averages);
                    cparam.PRPDPackedSize = CountNonZero(resolutionPhase, resolutionATT, finalData) * (4);
                }

                // The edited entry is stored back into the base header that gets serialized.
                baseHeader.PDTableParam[i] = cparam;
            }

            using (var stream = new MemoryStream())
            {
                var header = baseHeader.Serialize<stAvgPDTables>();
                stream.Write(header, 0, header.Length);

                // Пишем PRPD bitmap'ы, не сжимаем их.

                for (int i = 0; i < baseHeader.PDTableParam.Length; ++i)
                {
                    var data = finalChannels[i];

                    for (int phase = 0; phase < resolutionPhase; ++phase)
                    {
                        for (int att = 0; att < resolutionATT; ++att)
                        {
                            // Only nonzero cells are written, each as a phase byte, an amplitude
                            // byte and a count clipped to 65535.
                            if (data[phase, att] == 0) continue;
                            stream.WriteByte((byte)phase);
                            stream.WriteByte((byte)att);
                            stream.Write(BitConverter.GetBytes((ushort)Math.Min(ushort.MaxValue, data[phase, att])), 0, 2);
                        }
                    }
                }

                // The new bytes replace the base's Type 4 block and mark it uncompressed; without
                // such a block, the merged table goes nowhere.
                var api = baseData.SourceBlocks.FirstOrDefault(b => b.Type == 4);

                if (api != null)
                {
                    api.Data = stream.ToArray();
                    api.IsCompressed = false;
                }
            }


            var result = new List<DeviceDecimationData>();

            // The output record reuses the Id and Time of the first kept Type 3 or Type 0 record;
            // without one, the result is null.
            var channels = source.Keep.FirstOrDefault(i => i.Type == 3 || i.Type == 0);

            if (channels == null) return null;

            // Without an optimizer for the device type, or with LZMA disallowed, the list stays
            // empty. Otherwise the base's source blocks, including the replaced Type 4 block, are
            // optimized and packed into one Type 3 record flagged as uncompressed.
            if (PostProcessors.DatasetOptimizer.GetOptimizer(source.DeviceType, out PostProcessors.IDatasetOptimizer optimizer) && optimizer.LZMAAllowed)
            {
                byte[] CompressedData = null;
                var ItemsData = optimizer.Optimize(baseData.SourceBlocks, b => b.Data, b => b.Type, b => b.IsCompressed);
                CompressedData = optimizer.LZMA(ItemsData, b => b.Data, b => b.Type, b => b.IsArchived);
                result.Add(new DeviceDecimationData
                {
                    Id = channels.Id,
                    Data = CompressedData,
                    IsCompressed = false,
                    Time = channels.Time,
                    Type = 3
                });
            }

            return result;
        }
    }
}
