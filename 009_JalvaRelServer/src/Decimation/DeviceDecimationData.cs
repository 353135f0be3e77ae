/*
 * Splits device records into time buckets for decimation. Separate walks the records grouped by
 * timestamp, newest first. It opens a new bucket whenever a group is at least 24/count hours older
 * than the current bucket's start, and merges closer groups into that bucket. AddUniqueTo sends
 * each record either to a bucket list or to its Duplicates, by Type and Time. GetRawDataItems
 * unpacks a composed block into its inner blocks, and a bucket's All yields its Keep records and
 * then its Merge records.
 */
using JalvaRel.Server.PostProcessors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.Decimation
{
    internal class DeviceDecimationData
    {
        public ulong Id { get; set; }
        public DateTime Time { get; set; }
        public int Type { get; set; }
        public byte[] Data { get; set; }
        public bool IsCompressed { get; set; }

        /// <summary>
        /// A record whose Type equals composedBlockType is unpacked into new uncompressed records
        /// with Id 0 and this record's Time; any other record comes back as the only entry, as the
        /// same instance.
        /// </summary>
        public List<DeviceDecimationData> GetRawDataItems(int composedBlockType)
        {
            var result = new List<DeviceDecimationData>();

            if (Type == composedBlockType)
            {
                foreach (var item in JalvaRel.Data.BlockCompressor.GetBlocks(Data))
                {
                    result.Add(new DeviceDecimationData
                    {
                        Id = 0,
                        Data = item.Data,
                        IsCompressed = false,
                        Time = Time,
                        Type = item.Type
                    });
                }
            }
            else
            {
                result.Add(this);
            }

            return result;
        }

        /// <summary>
        /// A record joins keep only if keep holds none with the same Type and Time; later matches
        /// go to discard, so the first one seen wins.
        /// </summary>
        private static void AddUniqueTo(
            List<DeviceDecimationData> keep,
            List<DeviceDecimationData> discard,
            IEnumerable<DeviceDecimationData> items)
        {
            foreach (var i in items)
            {
                if (!keep.Any(k => k.Type == i.Type && k.Time == i.Time))
                {
                    keep.Add(i);
                }
                else
                {
                    discard.Add(i);
                }
            }
        }

        public static bool Separate(
            uint count,
            IEnumerable<DeviceDecimationData> data,
            out List<DeviceDecimationDataSeparated> keep)
        {
            keep = new List<DeviceDecimationDataSeparated>();

            // Bucket width in hours: a count of 4 gives 6, so groups at 23:00, 20:00 and 16:30
            // yield a bucket at 23:00 that merges 20:00, then a new bucket at 16:30. A count of 0
            // gives infinity, so every group merges into the first bucket.
            var desiredHoursSpan = 24.0 / count;

            DeviceDecimationDataSeparated current = null;

            foreach (var d in data.GroupBy(d => d.Time).OrderByDescending(d => d.Key))
            {

                if (current != null)
                {
                    // The distance is measured from the bucket's start, not from the previous
                    // group.
                    if ((current.Time - d.Key).TotalHours >= desiredHoursSpan)
                    {
                        current = new DeviceDecimationDataSeparated
                        {
                            Time = d.Key,
                        };
                        AddUniqueTo(current.Keep, current.Duplicates, d);
                        keep.Add(current);
                    }
                    else
                    {
                        // Uniqueness here is checked against Merge only, so a record matching one
                        // in Keep still lands in Merge.
                        AddUniqueTo(current.Merge, current.Duplicates, d);
                    }
                }
                else
                {
                    current = new DeviceDecimationDataSeparated
                    {
                        Time = d.Key
                    };
                    AddUniqueTo(current.Keep, current.Duplicates, d);
                    keep.Add(current);
                }

                
            }

            // True whenever data held at least one record.
            return keep.Count > 0;
        }
    }

    internal class DeviceDecimationDataSeparated
    {
        public string DeviceType { get; set; }
        public List<DeviceDecimationData> Keep { get; } = new List<DeviceDecimationData>();
        public List<DeviceDecimationData> Merge { get; } = new List<DeviceDecimationData>();
        public List<DeviceDecimationData> Duplicates { get; } = new List<DeviceDecimationData>();

        public DateTime Time { get; set; }

        /// <summary>
        /// Duplicates are left out.
        /// </summary>
        public IEnumerable<DeviceDecimationData> All
        {
            get
            {
                foreach (var d in Keep)
                {
                    yield return d;
                }

                foreach (var m in Merge)
                {
                    yield return m;
                }
            }
        }
    }
}
