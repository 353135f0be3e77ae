/*
 * Merges several stored CDM-6/15/30/45 measurement blocks into one. ParseBlock turns a serialized
 * stParameters header and a data blob into one uint matrix per PD table. Merge takes the blocks
 * chosen by GetMergeList and sums each table's counts onto a shared amplitude range. It averages
 * each table's PDI and Q02mV, weighted by PRPDAvgs, then re-packs the tables and the header. The
 * output reuses the ids, times and types of inp's source blocks, so the caller overwrites those
 * rows in place.
 */
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;
using RENVITOR.Data.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvaRel.Server.Decimation
{
    class CDMv2MergePlugin : BaseMergePlugin
    {
        /// <summary>
        /// DatabaseDecimation maps this string to the plugin, but only if no earlier plugin in its
        /// list already claimed it.
        /// </summary>
        public override string[] DeviceTypes { get; } = new string[] { "CDM-6/15/30/45" };

        protected override bool NeedMainHeaderBlock => true;

        /// <summary>
        /// Only the stParameters header is read here. The result is cast with as, so a caller
        /// asking for any T other than stParameters gets null.
        /// </summary>
        protected override IntermediatePrpd<T> ParseBlock<T>(byte[] mainHeader, byte[] matrix, Func<T, int> channelCountSelector, Func<T, int> mxSelector, Func<T, int> mySelector, Func<T, int, UInt32> PRPDPackedSizeSelector)
        {
            var msn = mainHeader.Deserialize<stParameters>();
            var inps = new IntermediatePrpd<stParameters>()
            {
                Header = msn
            };
            var mx = msn.PDParameters.PRPDTablePhaseResolution;
            var my = msn.PDParameters.PRPDTableAmplResolution;
            // One matrix is added for every PDTableParam entry, including empty ones. This keeps
            // Channels[i] aligned with PDTableParam[i], which Merge indexes by the same i.
            for (int i = 0; i < msn.PDParameters.PDTableParam.Length; i++)
            {
                if (msn.PDParameters.PDTableParam[i].PackedTableSize > 0)
                {
                    byte[] packed = new byte[msn.PDParameters.PDTableParam[i].PackedTableSize];
                    // PackedTableShift is the table's byte offset inside matrix and
                    // PackedTableSize is its length. Merge writes them back as running sums.
                    Buffer.BlockCopy(matrix, (int)msn.PDParameters.PDTableParam[i].PackedTableShift, packed, 0, packed.Length);
                    packed = CompressionUtils.DecompressDeflateStream(packed);
                    var mtx = new ushort[msn.PDParameters.PRPDTablePhaseResolution, msn.PDParameters.PRPDTableAmplResolution];
                    // The inflated bytes fill the ushort matrix in row-major order, with phase as
                    // the outer index. Fewer bytes leave the trailing cells zero; more bytes than
                    // mx*my*2 make BlockCopy throw.
                    Buffer.BlockCopy(packed, 0, mtx, 0, packed.Length);
                    // Counts are widened to uint so that summing several blocks in Merge does not
                    // wrap at 65535.
                    var arr = new uint[mx, my];
                    for (int x = 0; x < mx; x++)
                    {
                        for (int y = 0; y < my; y++)
                        {
                            arr[x, y] = mtx[x, y];
                        }
                    }
                    inps.Channels.Add(arr);
                }
                else
                {
                    // An all-zero matrix stands in for a table with no packed data, keeping the
                    // channel list aligned.
                    inps.Channels.Add(new uint[mx, my]);
                }
            }
            return inps as IntermediatePrpd<T>;
        }

        protected override List<DeviceDecimationData> Merge(DeviceDecimationDataSeparated source)
        {
            // If no merge set can be formed, null is returned and the caller writes nothing back.
            if (!GetMergeList(source, out IntermediatePrpd<stParameters> inp, out List<IntermediatePrpd<stParameters>> list))
            {
                return null;
            }
            // inp is appended to the other blocks, so its own counts and statistics take part in
            // the merge.
            var mergeList = list.ToList(); mergeList.Add(inp);
            var mx = inp.Header.PDParameters.PRPDTablePhaseResolution;
            var my = inp.Header.PDParameters.PRPDTableAmplResolution;
            // The header is rebuilt from inp's serialized bytes; the merged values and new offsets
            // are written into this rebuilt header.
            var header = inp.Header.Serialize().Deserialize<stParameters>();
            var arrs = new List<uint[,]>();
            for (int i = 0; i < inp.Header.PDParameters.PDTableParam.Length; i++)
            {
                var finalArr = new uint[mx, my];
                arrs.Add(finalArr);
                var p = inp.Header.PDParameters.PDTableParam[i];
                // A table switched off in every block keeps inp's parameters and an all-zero
                // matrix.
                if (mergeList.Select(j => j.Header.PDParameters.PDTableParam[i]).Any(j => j.On > 0))
                {
                    // A is the widest MaxVoltage among blocks where this table is on. Every
                    // block's amplitude axis is stretched onto -A..A, so narrower ranges land in
                    // the middle rows.
                    var A = mergeList.Select(j => j.Header.PDParameters.PDTableParam[i]).Where(j => j.On > 0).Max(j => j.MaxVoltage);
                    var B = -A;
                    double cnt = 0, q02 = 0, pdi = 0;
                    foreach (var r in mergeList)
                    {
                        if (r.Header.PDParameters.PDTableParam[i].On == 0)
                        {
                            continue;
                        }
                        cnt += r.Header.PDParameters.PDTableParam[i].PRPDAvgs;
                        // These are weighted sums. For example, PRPDAvgs of 10 and 30 with PDI 2
                        // and 4 give pdi = 20 + 120 = 140 and cnt = 40, so the average after the
                        // division is 3.5.
                        pdi += r.Header.PDParameters.PDTableParam[i].PDI * r.Header.PDParameters.PDTableParam[i].PRPDAvgs;
                        q02 += r.Header.PDParameters.PDTableParam[i].Q02mV * r.Header.PDParameters.PDTableParam[i].PRPDAvgs;
                        for (int u = 0; u < mx; u++)
                        {
                            for (int v = 0; v < my; v++)
                            {
                                if (r.Channels[i][u, v] > 0)
                                {
                                    // The row index v is turned back into an amplitude on this
                                    // block's own -MaxVoltage..MaxVoltage axis. It is then
                                    // re-binned onto the shared -A..A axis and rounded to the
                                    // nearest row.
                                    var ampl = Scale(v, 0, my - 1, -r.Header.PDParameters.PDTableParam[i].MaxVoltage, r.Header.PDParameters.PDTableParam[i].MaxVoltage);
                                    var index = (int)Math.Round(Scale(ampl, B, A, 0, my - 1));
                                    finalArr[u, index] += r.Channels[i][u, v];
                                }
                            }
                        }
                    }
                    pdi /= cnt;
                    q02 /= cnt;
                    p.Q02mV = (float)q02;
                    p.PDI = (float)pdi;
                    p.MaxVoltage = A;
                    // The merged table claims the total averaging count of all contributing
                    // blocks.
                    p.PRPDAvgs = (UInt32)Math.Round(cnt);
                }
                header.PDParameters.PDTableParam[i] = p;
            }
            double _SumPRPDSecSaved = 0;
            foreach (var i in mergeList.Select(j => j.Header.PDParameters))
            {
                _SumPRPDSecSaved += i.SumPRPDSecSaved;
            }
            // The saved-seconds field is 16 bits wide, so the sum is clamped. For example, 40000 +
            // 30000 is stored as 65535.
            header.PDParameters.SumPRPDSecSaved = (UInt16)Math.Min(65535, _SumPRPDSecSaved);
            List<DeviceDecimationData> list2 = new List<DeviceDecimationData>();
            using (var buf = new MemoryStream())
            {
                // The tables are written one after another into buf, and each table's shift is the
                // sum of the earlier packed sizes. Packed sizes 300, 0 and 120 give shifts 0, 300
                // and 300.
                UInt32 shift = 0;
                for (int i = 0; i < header.PDParameters.PDTableParam.Length; i++)
                {
                    var finalArr = arrs[i];
                    uint packedSize = 0;
                    // An empty table writes no bytes and records size 0, the same case ParseBlock
                    // treats as an all-zero matrix.
                    if (CountNonZero(mx, my, finalArr) > 0)
                    {
                        var buffer = new ushort[mx, my];
                        for (int x = 0; x < mx; x++)
                        {
                            for (int y = 0; y < my; y++)
                            {
                                if (finalArr[x, y] > 0)
                                {
                                    // A merged count above the ushort limit is clamped to 65535
                                    // rather than wrapping.
                                    buffer[x, y] = (ushort)Math.Min(65535, finalArr[x, y]);
                                }
                            }
                        }
                        var arr = new byte[mx * my * 2];
                        Buffer.BlockCopy(buffer, 0, arr, 0, arr.Length);
                        // Each table is compressed on its own. The whole concatenated buffer is
                        // then compressed again when it is stored below.
                        var bytes = ServerUtils.Compress(arr);
                        buf.Write(bytes, 0, bytes.Length);
                        packedSize = (uint)bytes.Length;
                    }
                    header.PDParameters.PDTableParam[i].PackedTableSize = packedSize;
                    header.PDParameters.PDTableParam[i].PackedTableShift = shift;
                    shift += packedSize;
                }

                // The block of type 0x04 receives the packed tables. If inp has no such source
                // block, the tables are not written.
                var key = inp.SourceBlocks.FirstOrDefault(b => b.Type == 0x04);
                if (key != null)
                {
                    list2.Add(new DeviceDecimationData
                    {
                        Data = ServerUtils.Compress(buf.ToArray()),
                        Id = key.Id,
                        IsCompressed = true,
                        Time = key.Time,
                        Type = key.Type
                    });
                }

                // The block of type 0x00 receives the rebuilt header with the new offsets, sizes
                // and averages.
                var header_key = inp.SourceBlocks.FirstOrDefault(b => b.Type == 0x00);
                if (header_key != null)
                {
                    list2.Add(new DeviceDecimationData
                    {
                        Data = ServerUtils.Compress(header.Serialize()),
                        Id = header_key.Id,
                        IsCompressed = true,
                        Time = header_key.Time,
                        Type = header_key.Type
                    });
                }
            }
            return list2;
        }
    }
}
