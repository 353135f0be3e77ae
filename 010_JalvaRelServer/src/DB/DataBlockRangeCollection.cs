using JalvaRel.Data;
using JalvaRel.IO.F73;
using System;
using System.Collections.Generic;
using System.Linq;

using RENVITOR_BlockCompressor = JalvaRel.Data.BlockCompressor;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Groups the data block ranges of a device and turns their F73 blocks into PD data, setup info
    /// and joined pulse collections.
    /// </summary>
    public class DataBlockRangeCollection
    {
        private readonly List<DataBlockRange> _items = new List<DataBlockRange>();

        /// <summary> List of data block ranges </summary>
        public List<DataBlockRange> Items => _items;

        /// <summary> Populate setup from ther F73 blocks </summary>
        public void PopulateSetup()
        {
            // Any failure is swallowed, and ranges already given a setup block keep it.
            try
            {
                // Blocks with a type at or above ushort.MaxValue count as setup blocks here, and
                // the first one found across all ranges is shared.
                var setup = Items.SelectMany(i => i.Blocks).FirstOrDefault(b => b.Type >= ushort.MaxValue);
                if (setup != null)
                {
                    // ToArray fixes the set of ranges lacking a setup block before any list is
                    // changed. Each of them gets the same setup block instance.
                    foreach (var item in Items.Where(i => !i.Blocks.Any(b => b.Type >= ushort.MaxValue)).ToArray())
                    {
                        item.Blocks.Add(setup);
                    }
                }
            }
            catch { }

        }

        /// <summary> Time of last range </summary>
        public DateTime Time => _items.Count == 0 ? DateTime.Now : _items.Max(i => i.Time);

        /// <summary> Has PD pulse blocks </summary>
        public bool HasPdBlocks
        {
            get
            {
                foreach (var item in _items)
                {
                    // A range counts only if it has a type 0 or 3 block carrying data plus a type
                    // 1, 3 or 4 block. A single type 3 block with data passes both tests.
                    if (item.Blocks.Any(b => (b.Type == 0 ||
                                                b.Type == 3
                                                ) && b.HasData))
                    {
                        if (item.Blocks.Any(b => b.Type == 1 ||
                                                 b.Type == 3 ||
                                                 b.Type == 4))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary> Convert blocks of one device to PD data </summary>
        /// <param name="range"> Data block range to process </param>
        /// <param name="deviceType"> Device type </param>
        /// <param name="matrixNeeded"> Is loading of matrix needed? </param>
        /// <param name="allBlocks"> All blocks to find settings </param>
        public static IPdDevice<IComplexPulse> GetPdData(DataBlockRange range, string deviceType, bool matrixNeeded, IEnumerable<DataBlockRange> allBlocks)
        {
            ConvertDataBlocks(range, deviceType, matrixNeeded, allBlocks,
                                out var headerBlock, out var pulseblocks, out var setupblocks, out var matrixBlock);

            // A header alone yields nothing. Null is returned unless there is a header and at
            // least one pulse block or a matrix.
            if (headerBlock != null && (pulseblocks.Any() || matrixBlock != null))
            {
                // Only the first settings block's data is passed on. It is null when no settings
                // were collected.
                return DefaultHandlers.Items.GetSignals(deviceType, headerBlock.GetData(),
                                                       GetPulseBlocks(pulseblocks),
                                                       setupblocks?.Select(b => b.GetData()).FirstOrDefault(),
                                                       null, matrixBlock);
            }
            return null;
        }

        /// <summary>
        /// Keeps the input order, which is the Id order set by ConvertDataBlocks.
        /// </summary>
        private static List<byte[]> GetPulseBlocks(IEnumerable<F73Block> blocks)
        {
            var result = new List<byte[]>();
            foreach (var block in blocks)
            {
                result.Add(block.GetData());
            }
            return result;
        }

        /// <summary> Convert F73 data blocks to one device data</summary>
        /// <param name="range"> Blocks to convert </param>
        /// <param name="deviceType"> Device type </param>
        public static List<F73Block> ConvertDataBlocks(DataBlockRange range, string deviceType)
        {
            var list = new List<F73Block>();
            try
            {
                // The range is its own only settings source here, and settings blocks are not
                // added to the returned list.
                ConvertDataBlocks(range, deviceType, true, new DataBlockRange[] { range },
                                    out var headerBlock, out var pulseblocks, out var setupblocks, out var matrixBlock);

                if (headerBlock != null)
                    list.Add(headerBlock);
                if (pulseblocks != null)
                    list.AddRange(pulseblocks);
                // The matrix comes back as raw bytes, so it is re-wrapped as an unarchived type 4
                // block whatever type it was read from.
                if (matrixBlock != null)
                    list.Add(new F73Block { Data = matrixBlock, Archived = false, Type = 4 });
            }
            catch 
            {
                // On failure the blocks gathered so far are returned instead of an exception.
                return list;
            }
            return list;
        }

        /// <summary> Convert raw F73 blocks to valid F73 blocks </summary>
        /// <param name="matrixNeeded"> Is loading of matrix needed? </param>
        /// <param name="range"> Data blocks </param>
        /// <param name="deviceType"> Device type </param>
        /// <param name="header">      Composite header block  </param>
        /// <param name="pulseblock">  Composite pulse block   </param>
        /// <param name="settingsblock"> Composite settings block </param>
        /// <param name="matrix">  Matrix data               </param>
        public static void ConvertDataBlocks(DataBlockRange range, string deviceType, bool matrixNeeded, IEnumerable<DataBlockRange> allBlocks,
                                                            out F73Block header, out IEnumerable<F73Block> pulseblock, out IEnumerable<F73Block> settingsblock, out byte[] matrix)
        {
            // All outputs start as null. Settings and matrix stay null on paths that do not fill
            // them.
            header = null;
            pulseblock = null;
            settingsblock = null;
            matrix = null;
            // These device types may pack their blocks into one type 3 block, which is unpacked
            // with BlockCompressor.
            if (deviceType == "MDR" || deviceType == "CDR" || deviceType == "GIS-DM" || deviceType=="PDAnalyzer")
            {
                // Only the first type 3 block is unpacked.
                var archBlocks = range.Blocks.FirstOrDefault(b => b.Type == 3);
                if (archBlocks != null)
                {
                    var blocks = RENVITOR_BlockCompressor.GetBlocks(archBlocks.GetData()).
                                                            Select(b => new F73Block(b.Data, b.Type, b.IsArchived)).ToArray();
                    // On the unpacked path no settings blocks are collected, so settingsblock
                    // stays null.
                    header = blocks.FirstOrDefault(b => b.Type == 0 && b.HasData);
                    // Pulse blocks are types 1 and 3, sorted by Id so pulses are passed in
                    // sequence.
                    pulseblock = blocks.Where(b =>b.Type == 1 || 
                                                        b.Type == 3).
                                                        OrderBy(b => b.Id).ToArray();
                    if (matrixNeeded)
                    {
                        matrix = blocks.Where(b => b.Type == 4).
                                                Select(b => b.GetData()).FirstOrDefault();
                    }
                }
                else
                {
                    header = range.Blocks.FirstOrDefault(b => b.Type == 0 && b.HasData);
                    pulseblock = range.Blocks.Where(b => b.Type == 1 ||
                                                        b.Type == 3).
                                                        OrderBy(b => b.Id).ToArray();
                    // Settings come from every given range, not just this one. Only types strictly
                    // above ushort.MaxValue are taken.
                    settingsblock = allBlocks.SelectMany(i => i.Blocks).Where(b => b.Type > ushort.MaxValue).ToArray();
                    if (matrixNeeded)
                    {
                        matrix = range.Blocks.Where(b => b.Type == 4).
                                                Select(b => b.GetData()).FirstOrDefault();
                    }
                }
            }
            else
            {
                // Other device types default to pulses in types 1 and 3 and the matrix in type 4.
                // TDMM4PD keeps its pulses in type 4, and DALNORIO keeps its matrix in type 0.
                var pulseBlockType = 3;
                var matrixBlockType = 4;
                if (deviceType=="TDMM4PD")
                {
                    // Its type 4 blocks are pulses, so it has no matrix.
                    pulseBlockType = 4;
                }
                else if (deviceType == "DALNORIO")
                {
                    matrixBlockType = 0;
                }

                header = range.Blocks.FirstOrDefault(b => b.Type == 0 && b.HasData);
                pulseblock = range.Blocks.Where(b => b.Type == 1 ||
                                                    b.Type == pulseBlockType).
                                                    OrderBy(b => b.Id).ToArray();
                settingsblock = allBlocks.SelectMany(i => i.Blocks).Where(b => b.Type > ushort.MaxValue).ToArray();

                if (matrixNeeded && matrixBlockType != pulseBlockType)
                {
                    matrix = range.Blocks.Where(b => b.Type == matrixBlockType).Select(b => b.GetData()).FirstOrDefault();
                }
            }
        }

        /// <summary> Get setup info for specified device </summary>
        /// <param name="deviceType"> Device type </param>
        /// <param name="header"> Header block </param>
        /// <param name="settingsblock"> Setup block </param>
        /// <returns> Device settings </returns>
        public PdSetupInfo GetPdSetupInfo(string deviceType, out F73Block header, out F73Block settingsblock)
        {
            header = null;
            settingsblock = null;
            // Only the latest range by Time supplies the header. Null is returned when there are
            // no ranges.
            var lastRange = _items.OrderBy(b => b.Time).LastOrDefault();
            if (lastRange == null)
                return null;

            header = lastRange.Blocks.FirstOrDefault(b => b.Type == 0 && b.HasData);
            // The packed type 3 block is searched only when the latest range has no plain header
            // with data.
            if (header == null)
            {
                if (deviceType == "MDR" || deviceType == "CDR" || deviceType == "GIS-DM"  || deviceType == "PDAnalyzer")
                {
                    var archBlocks = lastRange.Blocks.FirstOrDefault(b => b.Type == 3);
                    if (archBlocks != null)
                    {
                        var blocks = RENVITOR_BlockCompressor.GetBlocks(archBlocks.GetData()).
                                                                Select(b => new F73Block(b.Data, b.Type, b.IsArchived));
                        header = blocks.FirstOrDefault(b => b.Type == 0 && b.HasData);
                    }
                }
            }
            // The settings block is the first one in list order from any range, not necessarily
            // the latest.
            settingsblock = _items.SelectMany(i => i.Blocks).Where(b => b.Type > ushort.MaxValue).FirstOrDefault();
            
            return DefaultHandlers.Items.GetPdSetupInfo(deviceType, header?.GetData(), settingsblock?.GetData());
        }

        /// <summary> Get joinned and sorted data of a PD device </summary>
        /// <param name="deviceType">  device's type </param>
        /// <param name="loadMatrix">  Load  PD matrix </param>
        /// <returns> Joinned and Sorted PD device data </returns>
        public PdChannelCollection<IComplexPulse> GetJoinnedPdData(string deviceType, bool loadMatrix)
        {
            PdChannelCollection<IComplexPulse> result = null;
            // Ranges are walked newest first, so the newest range that yields data becomes the
            // base and older ones are joined into it.
            foreach (var range in Items.OrderByDescending(i => i.Time))
            {
                // A range that fails to convert or join is skipped, and the remaining ranges are
                // still processed.
                try
                {
                    if (result == null)
                    {
                        // A null result, or one that is not a PdChannelCollection, leaves result
                        // null, so the next range is tried as the base.
                        result = GetPdData(range, deviceType, loadMatrix, Items) as PdChannelCollection<IComplexPulse>;
                        continue;
                    }
                    var data = GetPdData(range, deviceType, loadMatrix, Items);
                    if (data != null && result != null)
                        result.Join(data, false, true);
                }
                catch { }
            }
            return result;
        }
    }
}
