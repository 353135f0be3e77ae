/*
 * Holds the stored block ranges of a measurement and turns their typed F73 blocks into PD pulse
 * data for a device type. GetPdData picks a header block, pulse blocks, a settings block and an
 * optional matrix block from one range, unpacking a type-3 compressed block first for some device
 * types, and passes their bytes to DefaultHandlers.Items.GetSignals. GetJoinnedPdData runs this
 * over every range, newest first, and joins the results. GetPdSetupInfo reads the header and
 * settings of the latest range, and PopulateSetup shares one settings block among all ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using JalvaRel.IO.F73;

namespace JalvaRel.Server.DB
{
    public class DataBlockRangeCollection
    {
        readonly List<DataBlockRange> _items = new List<DataBlockRange>();

        public List<DataBlockRange> Items { get { return _items; } }

        public void PopulateSetup()
        {
            try
            {
                // Blocks with Type 0xFFFF or above count as settings here; the first one found, in
                // range order, is the one shared.
                var setuplock = _items.SelectMany(i => i.Blocks).FirstOrDefault(b => b.Type >= 0xFFFF);

                if (setuplock !=  null)
                {
                    // Each range lacking such a block gets the same block object appended, so
                    // afterwards every range carries one whenever any range did.
                    var updatedItems = Items.Where(i => !(i.Blocks.Any(b => b.Type >= 0xFFFF))).ToArray();

                    foreach (var item in updatedItems)
                    {
                        item.Blocks.Add(setuplock);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Newest range time, falling back to the current time when there are no ranges.
        /// </summary>
        public DateTime Time { get { if (_items.Count==0) return DateTime.Now; return _items.Max(i => i.Time); } }

        public bool HasPdBlocks
        {
            get
            {
                foreach (DataBlockRange range in _items)
                {
                    // A range qualifies when it has a type 0 or 3 block with data plus a block of
                    // type 1, 3 or 4; a single type-3 block with data satisfies both tests.
                    var hasPulseData = range.Blocks.Any(b => (b.Type == 0 || b.Type == 3) && b.HasData);

                    if (hasPulseData)
                    {
                        var hasSettings = range.Blocks.Any(b => b.Type == 1 || b.Type == 3 || b.Type == 4);

                        if (hasSettings)
                            return true;
                    }
                }

                return false;
            }
        }


        static List<byte[]> GetPulseBlocks(IEnumerable<F73Block> blocks)
        {
            var list = new List<byte[]>();
            foreach (F73Block f73Block in blocks)
            {
                // Keeps the caller's block order, which GetPdData sets by Id.
                list.Add(f73Block.GetData());
            }

            return list;
        }

        /// <summary>
        /// Returns null without a header block, or when there are neither pulse blocks nor a matrix
        /// block.
        /// </summary>
        public static IPdDevice<IComplexPulse> GetPdData(DataBlockRange range, string deviceType, bool matrixNeeded, IEnumerable<DataBlockRange> allBlocks)
        {
            F73Block headerBlock = null;
            IEnumerable<F73Block> pulseBlocks = null;
            IEnumerable<F73Block> setuplock = null;
            byte[] matrixBlockContent = null;


            if ((deviceType == "MDR") || (deviceType == "CDR") || (deviceType == "GIS-DM")
                || (deviceType == "PDAnalyzer"))
            {
                // For these device types a type-3 block packs the other blocks; they are unpacked
                // and rewrapped with their type and archive flag.
                var compressedBlock = range.Blocks.FirstOrDefault(b => b.Type == 0x03);
                if (compressedBlock != null)
                {
                    var blocks = BlockCompressor.GetBlocks(compressedBlock.GetData()).Select(b => new F73Block(b.Data, b.Type, b.IsArchived));

                    // In this branch setuplock stays null, so no settings bytes are passed on.
                    headerBlock = blocks.FirstOrDefault(b => b.Type == 0 && b.HasData);

                    pulseBlocks = blocks.Where(b => (b.Type == 0x01) || (b.Type == 0x03)).OrderBy(b => b.Id);

                    // и файл синхронизации - при необходимости
                    if (matrixNeeded)
                    {
                        matrixBlockContent = blocks.Where(b => (b.Type == 0x04)).Select(b=>b.GetData()).FirstOrDefault();
                    }

                }
                else
                {
                    // Reaching here means the range has no type-3 block, so pulse data comes from
                    // type-1 blocks only.
                    headerBlock = range.Blocks.FirstOrDefault(b => b.Type == 0 && b.HasData);

                    pulseBlocks = range.Blocks.Where(b => (b.Type == 0x01) || (b.Type == 0x03)).OrderBy(b => b.Id);

                    // Settings are taken from all ranges passed in, not only this one, and only
                    // for Type strictly above 0xFFFF.
                    setuplock = allBlocks.SelectMany(i => i.Blocks).Where(b => b.Type > 0xFFFF);

                    // и файл синхронизации - при необходимости
                    if (matrixNeeded)
                    {
                        matrixBlockContent =
                            range.Blocks.Where(b => (b.Type == 0x04)).Select(b => b.GetData()).FirstOrDefault();
                    }

                }

            }
            else
            {
                // Defaults for other devices. TDMM4PD keeps pulses in type 4, and DALNORIO keeps the
                // matrix in type 0.
                var pulseBlockType = 0x03;
                var matrixBlockType = 0x04;

                // For example, TDMM4PD reads pulses from types 1 and 4, and DALNORIO reads its
                // matrix from type 0.
                switch (deviceType)
                {
                    case "TDMM4PD":
                        pulseBlockType = 0x04;
                        break;
                    case "DALNORIO":
                        matrixBlockType = 0x00;
                        break;
                }


                headerBlock = range.Blocks.FirstOrDefault(b => (b.Type == 0x00) && (b.HasData));

                pulseBlocks = range.Blocks.Where(b => (b.Type == 0x01) || (b.Type == pulseBlockType))
                    .OrderBy(b => b.Id);

                setuplock = allBlocks.SelectMany(i => i.Blocks).Where(b => b.Type > 0xFFFF);

                // и файл синхронизации - при необходимости
                if (matrixNeeded)
                {
                    matrixBlockContent =
                        range.Blocks.Where(b => (b.Type == matrixBlockType)).Select(b => b.GetData()).FirstOrDefault();
                }
            }

            if (headerBlock != null)
            {

                if (pulseBlocks.Any() || (matrixBlockContent != null))
                {
                    // The settings argument is the first matching block's bytes, or null when none
                    // exists.
                    return DefaultHandlers.Items.GetSignals(deviceType, headerBlock.GetData(),
                        GetPulseBlocks(pulseBlocks),
                        setuplock != null ? setuplock.Select(b => b.GetData()).FirstOrDefault() : null, null,
                        matrixBlockContent, null);
                }
            }

            return null;
        }

        public PdSetupInfo GetPdSetupInfo(string deviceType, out F73Block header, out F73Block settingsblock)
        {
            header = null;
            settingsblock = null;

            // Latest by Time; with equal times the last one in list order wins.
            var latestRange =_items.OrderBy(b=>b.Time).LastOrDefault();

            if (latestRange == null)
                return null;


            header = latestRange.Blocks.FirstOrDefault(b =>(b.Type==0)&&(b.HasData));

            // A missing plain header is looked up inside the compressed block, only for the listed
            // device types.
            if (header == null)
            {
                if ((deviceType == "MDR") || (deviceType == "CDR") || (deviceType == "GIS-DM")
                    || (deviceType == "PDAnalyzer"))
                {
                    var compressedBlock = latestRange.Blocks.FirstOrDefault(b => b.Type == 0x03);
                    if (compressedBlock != null)
                    {

                        var blocks = BlockCompressor.GetBlocks(compressedBlock.GetData()).Select(b => new F73Block(b.Data, b.Type, b.IsArchived));

                        header = blocks.FirstOrDefault(b => (b.Type == 0) && (b.HasData));
                    }
                }
            }

            // The settings block may come from any range, the first one in list order.
            settingsblock = _items.SelectMany(i => i.Blocks).Where(b => b.Type > 0xFFFF).FirstOrDefault();

            return DefaultHandlers.Items.GetPdSetupInfo(deviceType, header?.GetData(), settingsblock?.GetData());
        }

        public PdChannelCollection<IComplexPulse> GetJoinnedPdData(string deviceType, bool loadMatrix)
        {


            PdChannelCollection<IComplexPulse> joinnedPulses = null;

            // The first range yielding a PdChannelCollection becomes the base. For example, if the
            // newest range returns null, the next range is tried as the base, and later results
            // are joined into it.
            foreach (var range in _items.OrderByDescending(i => i.Time))
            {
                try
                {
                    if (joinnedPulses == null)
                        joinnedPulses = GetPdData(range, deviceType, loadMatrix, Items) as PdChannelCollection<IComplexPulse>;
                    else
                    {
                        var pulses = GetPdData(range, deviceType, loadMatrix,Items);

                        if (pulses == null)
                            continue;

                        joinnedPulses?.Join(pulses, false);
                    }
                }
                catch (Exception)
                {
                }
            }

            return joinnedPulses;
        }
    }
}
